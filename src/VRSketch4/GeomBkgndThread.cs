/*
 * Keeps a tree of rendered group geometries in step with component definitions that arrive as raw
 * entity data, using two worker threads. The public R-prefixed methods run on the caller's thread
 * and only enqueue closures. One worker runs those closures one at a time under the geometry's
 * update write lock: it decodes entities, walks the group tree, and rebuilds, removes or re-hides
 * geometry. Each rebuild or removal is then posted to a second queue, which the other worker
 * drains under the BVH lock to add objects to or remove them from the BVH tree. An update cycle is
 * RStartUpdate, then RSetEntities or RAddEntities for each listed definition, then RFlush;
 * per-cycle cookie objects record whether a definition is still waiting for data, has new data, or
 * is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace VRSketch4
{
    public class GeomBkgndThread
    {
        private readonly Geometry geometry;
        private readonly BVH.BVH bvh_tree;
        private readonly SplashScreen splash_screen;

        /// <summary>
        /// RStartUpdate replaces both cookies with fresh objects each cycle, and definitions are
        /// tested against them by reference. A definition whose _build_flag.cookie is the wait
        /// cookie was listed this cycle and is awaiting entities. One holding the got cookie has
        /// new entities to render. Any other value, such as a cookie from an earlier cycle, means
        /// its data is unchanged.
        /// </summary>
        private System.Object cookie_wait_for_data;
        private System.Object cookie_got_data;
        private Thread[] bkgnd_threads;
        /// <summary>
        /// Holds the group ids on the path from the root to the edited group, without that group
        /// itself; for a non-empty path it also contains 0. top_active_group holds the edited
        /// group's id. Both are set only when RStartUpdate receives a path and otherwise keep their
        /// previous values.
        /// </summary>
        private HashSet<int> parents_of_active_group;
        private int top_active_group;
        /// <summary>
        /// Visibility given to the root group. Through parent inheritance in FetchVisibility, it
        /// reaches every group outside the edited one that is not hidden by layer.
        /// </summary>
        private LargeSketch.Visibility visibility_outside_current;
        /// <summary>
        /// Material table indexed by a material index plus one. Th_GetMaterialFromIndex falls back
        /// to slot 0, the default material.
        /// </summary>
        private SourceMaterial[] srcmaterials;
        private int max_detail_level;
        /// <summary>
        /// Set by RSetLayersForCloud. FetchVisibility hides a group whose layer index falls inside
        /// this array and is marked not visible; when the array is null, no layer test is made.
        /// </summary>
        private Model.Layer[] show_layers;

        public delegate void ProcessCallback(string msg, bool orient_anim_only);
        /// <summary>
        /// Invoked on the request worker at the end of each flushed cycle, with the text "Flush"
        /// and the orient_anim_only value given to RFlush.
        /// </summary>
        public ProcessCallback progress;

        /// <summary>
        /// Both workers poll this flag inside long decoding, walking and BVH loops, so they stop
        /// early after RShutdown.
        /// </summary>
        private volatile bool shutdown;
        /// <summary>
        /// Tracked on the caller's thread: set by RStartUpdate and cleared by RFlush.
        /// RReorientComponentInstances defers its work while this is set.
        /// </summary>
        private bool in_progress;
        /// <summary>
        /// When set, the walk also descends into unchanged groups, so a new layer list reaches
        /// every group. The flush request clears it once that cycle is done.
        /// </summary>
        private bool recurse_all_groups;
        /// <summary>
        /// Latest target point of a deferred reorientation. A non-null value means a one-shot retry
        /// has already been scheduled.
        /// </summary>
        private Vector3? pending_reorient_component_instances;

        public delegate void RefreshComponentDefinitionCallback(ComponentDefinition cdef);
        /// <summary>
        /// Called once per group geometry: the first time it becomes Regular while flagged as
        /// needing its default texture position update.
        /// </summary>
        public RefreshComponentDefinitionCallback refresh_cdef;

        /// <summary>
        /// Raises the flag, then unblocks both workers. The queued closure aborts the request
        /// thread when that worker dequeues it, and UPDATEBVH_FINISH makes the BVH thread return.
        /// Join has no timeout, so this call blocks until a request that is already running, such
        /// as a long decode, has finished or has noticed the flag.
        /// </summary>
        public void RShutdown()
        {
            shutdown = true;
            PushRequest(() => Thread.CurrentThread.Abort());
            queue_bvhtree.Enqueue(new UpdateBVHTree { operation = UPDATEBVH_FINISH });
            foreach (var th in bkgnd_threads)
                th.Join();     /* no timeout; worst case, on object importing */
        }

        public void RStartUpdate(int[] id_list, double[] path_group_id,
                                 LargeSketch.Visibility? visibility_outside_current,
                                 SourceMaterial[] srcmaterials)
        {
            // Only a warning: the new cycle proceeds anyway, and in_progress stays true until the
            // next RFlush.
            if (in_progress)
                Debug.LogWarning("GeomBkgndThread.in_progress is already true! Maybe due to a crash in the previous StartUpdate/Flush cycle?");
            in_progress = true;
            // All the work runs later on the request worker through the captured arguments. A null
            // path, visibility or material table leaves the previous value in place.
            PushRequest(() =>
            {
                Th_ClearAll();
                // Each path id except the last goes into the set, and the last one becomes the
                // active group. Example: path {5, 9} gives the set {0, 5} and top_active_group 9.
                // An empty path gives an empty set and 0.
                if (path_group_id != null)
                {
                    /* remark: I believe this HashSet/singular cache technique could be moved
                     * to FetchVisibility(), but not sure the benefit would worth it.
                     *
                     * It would both avoid recomputing it at each StartUpdate call, and handle
                     * the case of more than one group being edited (which can occur when using
                     * the Replicator for non-rigid bodies).
                     *
                     */
                    parents_of_active_group = new HashSet<int>();
                    top_active_group = 0;
                    foreach (double dd in path_group_id)
                    {
                        parents_of_active_group.Add(top_active_group);
                        top_active_group = (int)dd;
                    }
                }
                if (visibility_outside_current.HasValue)
                    this.visibility_outside_current = visibility_outside_current.Value;
                if (srcmaterials != null)
                    this.srcmaterials = srcmaterials;

                // Counts the groups built during this cycle. The BVH thread shows this count as
                // the total in its splash estimate.
                num_groups = 0;

                // New cookie objects make every definition tagged in an earlier cycle stop
                // matching either state.
                cookie_wait_for_data = new System.Object();
                cookie_got_data = new System.Object();
                // Marking the root first bounds the ancestor loops below. Each loop climbs from a
                // rendered group and marks _needs_update until it meets a node that is already
                // marked, at the latest the root. Ancestors shared by several groups are therefore
                // climbed only once.
                geometry.topggeom._needs_update = true;
                foreach (int cdef_id in id_list)
                {
                    ComponentDefinition cdef = Th_FindCDef(cdef_id);
                    foreach (GroupGeometry grg_ggeom in cdef.rendered_groups)
                        for (GroupGeometry ggeom = grg_ggeom; !ggeom._needs_update; ggeom = ggeom.parent)
                            ggeom._needs_update = true;
                    // The listed definition's rendered groups are forgotten. During the walk, each
                    // group reaching this definition re-registers itself while the cookie says
                    // wait, and Th_ResumeWalking renders those groups once entities arrive.
                    cdef.rendered_groups.Clear();
                    cdef._build_flag.cookie = cookie_wait_for_data;
                }
                // The walk starts at the root. Marked groups are processed; unmarked subtrees are
                // mostly skipped by Th_WalkPending.
                pending_walk.Add(geometry.topggeom);
                Th_WalkPending();
            });
        }

        public void RFlush(bool orient_anim_only=false)
        {
            Debug.Assert(in_progress);
            in_progress = false;
            PushRequest(() =>
            {
                // Incremental records and pending walk items only matter within one cycle, so they
                // are dropped here and again at the start of the next cycle.
                Th_ClearAll();
                recurse_all_groups = false;
                // After shutdown the large sketches are left unflushed, but the DONE marker and
                // the progress callback still run.
                if (!shutdown)
                    geometry.FlushLargeSketches();
                // The DONE marker goes into the same queue as the BVH adds and removes posted
                // during this cycle. The BVH thread therefore reports completion only after it has
                // handled those.
                queue_bvhtree.Enqueue(new UpdateBVHTree { operation = UPDATEBVH_DONE });
                if (progress != null)
                    progress("Flush", orient_anim_only);
            });
        }

        public void RAutoTransformCDefs(int cdef_id, Matrix4x4d transform, Matrix4x4d tr_inverse)
        {
            // Id 0 names the top-level definition, which has no instancing GroupDefinition whose
            // matrix could compensate.
            if (cdef_id == 0)
                throw new Exception("Cannot auto-transform the top-level cdef");

            PushRequest(() => Th_AutoTransformCDefs(cdef_id, transform, tr_inverse));
        }

        /// <summary>
        /// Changes a definition's local frame without moving its instances. The faces and edges of
        /// the definition are transformed by transform, and every GroupDefinition that instantiates
        /// it has its matrix post-multiplied by tr_inverse. When tr_inverse is the inverse of
        /// transform, parent matrix times gdef.matrix times tr_inverse times transform leaves world
        /// positions unchanged. Every definition is scanned through the slow
        /// Th_AllComponentDefinitions.
        /// </summary>
        private void Th_AutoTransformCDefs(int cdef_id, Matrix4x4d transform, Matrix4x4d tr_inverse)
        {
            foreach (var cdef in Th_AllComponentDefinitions())
            {
                /* Find all definitions whose geometry must be transformed
                 * (there should be only one) and transform it.
                 */
                if (cdef.cdef_id == cdef_id)
                {
                    if (cdef.face_edge_definitions != null)
                        foreach (FaceEdgeDefinition fdef in cdef.face_edge_definitions)
                            fdef.TransformFaceEdge(ref transform, ref tr_inverse);
                }

                /* Find all GroupDefinitions refering to the specified
                 * cdef_id and apply tr_inverse.
                 */
                if (cdef.subgroups != null)
                    foreach (GroupDefinition gdef in cdef.subgroups.Values)
                        if (gdef.cdef.cdef_id == cdef_id)
                        {
                            gdef.matrix *= tr_inverse;
                        }
            }
        }

        /// <summary>
        /// Runs as the one-shot event. The pending target is cleared before the retry, so a retry
        /// that is deferred again schedules a fresh event.
        /// </summary>
        private void TryToReorientNow()
        {
            if (pending_reorient_component_instances.HasValue)
            {
                var towards = pending_reorient_component_instances.Value;
                pending_reorient_component_instances = null;
                RReorientComponentInstances(towards);
            }
        }

        /// <summary>
        /// At most one event is scheduled while a target is pending. Later calls only overwrite the
        /// target, so the retry uses the newest point.
        /// </summary>
        private void MarkPendingReorient(Vector3 towards)
        {
            if (!pending_reorient_component_instances.HasValue)
                SceneLoader.OneShotEvent(TryToReorientNow);
            pending_reorient_component_instances = towards;
        }

        /// <summary>
        /// Turns instances of camera-facing definitions towards a point. Under a read try-lock, it
        /// groups those instances by the definition that holds them and estimates their distances.
        /// It then runs an update cycle for the nearest holders only: RStartUpdate over their ids,
        /// one incremental entity request per holder listing group ids with direction values, and
        /// RFlush with orient_anim_only. The whole call defers itself while a cycle is in progress
        /// or the lock cannot be taken.
        /// </summary>
        public void RReorientComponentInstances(Vector3 towards)
        {
            if (in_progress)
            {
                MarkPendingReorient(towards);
                return;
            }

            // The using block releases the read access on every path, including the early returns.
            using (var rlock = geometry.TryReadAccess())
            {
                /* this is a try-lock, which can fail important updates */
                if (rlock == null)
                {
                    MarkPendingReorient(towards);
                    return;
                }

                /* this function's target is to reorient the selected ggeom,
                 * and also at most N well-positioned geometries.
                 */
                const int extra_geometries = 65;  /* extra geometries to re-render */

                /* build the dictionary listing all possible ggeoms */
                var cdef_subggeom = new Dictionary<ComponentDefinition, RReorientCDef>();
                var sorted_distances = new List<float>();

                // The holder, parent_cdef, is the definition that is re-sent: the entries built
                // below are added to its data and name the instance's group id.
                foreach (var cdef in rlock.ComponentsAlwaysFacingCamera())
                {
                    foreach (var rg_ggeom in cdef.rendered_groups)
                    {
                        var gdef = rg_ggeom.gdef;
                        var parent_cdef = gdef.parent_cdef;
                        if (parent_cdef == null)
                            continue;
                        RReorientCDef parent_cdef_dict;
                        // A first sighting creates an entry with float.MaxValue, which Mathf.Min
                        // then lowers. An entry later set to null stays null, because TryGetValue
                        // then succeeds with a null value, so an excluded holder is never
                        // re-enabled within this call.
                        if (!cdef_subggeom.TryGetValue(parent_cdef, out parent_cdef_dict))
                            cdef_subggeom[parent_cdef] = parent_cdef_dict =
                                           new RReorientCDef { gdef2ggeom = new Dictionary<GroupDefinition, GroupGeometry>(),
                                                               distance_sqr = float.MaxValue };

                        if (parent_cdef_dict != null)
                        {
                            parent_cdef_dict.gdef2ggeom[gdef] = rg_ggeom;
                            // Every instance adds its distance to sorted_distances, while the
                            // holder keeps only the smallest distance among its instances.
                            float dist = rg_ggeom.RoughEstimateOfDistanceSqr(towards);
                            sorted_distances.Add(dist);
                            parent_cdef_dict.distance_sqr = Mathf.Min(parent_cdef_dict.distance_sqr, dist);
                        }

                        /* exclude usage when the parent is being edited, again to avoid
                         * artifacts.  (the one we call ggeom here is the child geometry
                         * that we're referring to by rg_ggeom.gdef.)
                         */
                        if (rg_ggeom.parent == null || parents_of_active_group.Contains(rg_ggeom.parent.gdef.group_id))
                            cdef_subggeom[parent_cdef] = null;
                    }
                }
                if (cdef_subggeom.Count == 0)
                    return;

                /* actually compute how many we will reorient, and what the threshold is */
                float distance_sqr_max = float.PositiveInfinity;
                // With more than 65 instance distances, the threshold is the value at index 65
                // after sorting, so at least 66 instances pass, and more with ties. Example: with
                // 100 distances, the threshold is the 66th smallest. With 65 or fewer distances,
                // every instance passes.
                if (sorted_distances.Count > extra_geometries)
                {
                    sorted_distances.Sort();
                    distance_sqr_max = sorted_distances[extra_geometries];
                }

                /* then make the resulting cdef_id list */
                List<int> cdef_id_list = new List<int>();
                List<ComponentDefinition> cdef_list = new List<ComponentDefinition>();
                foreach (var pcdef_kv in cdef_subggeom)
                    if (pcdef_kv.Value != null && pcdef_kv.Value.distance_sqr <= distance_sqr_max && pcdef_kv.Key.cdef_id.HasValue)
                    {
                        cdef_list.Add(pcdef_kv.Key);
                        cdef_id_list.Add(pcdef_kv.Key.cdef_id.Value);
                    }

                // Null path, visibility and materials keep the current edit state. This call also
                // sets in_progress, so a nested reorientation defers until the flush below.
                RStartUpdate(cdef_id_list.ToArray(), null, null, null);
                // Holders are queued nearest first, and their instances are filtered by the same
                // threshold and sorted by distance. Distances are computed now on this thread, but
                // the matrices used inside the closure are read when the request runs.
                foreach (var cdef in cdef_list.OrderBy(cdef => cdef_subggeom[cdef].distance_sqr))
                {
                    /* build a new definition with a single CIEntity */
                    var subggeoms = new List<KeyValuePair<GroupDefinition, GroupGeometry>>(
                        cdef_subggeom[cdef].gdef2ggeom.Where(kv1 => kv1.Value.RoughEstimateOfDistanceSqr(towards) <= distance_sqr_max)
                            .OrderBy(kv1 => kv1.Value.RoughEstimateOfDistanceSqr(towards)));

                    // Builds a list of doubles: a leading 0, which the incremental parse in
                    // Th_BuildNewRawData reads as an id count of zero, followed by one tag, group
                    // id, x and z quadruple for each usable instance.
                    PushRequest(() => {
                        List<double> entity = new List<double>();
                        entity.Add(0);    /* placeholder */

                        foreach (var kv in subggeoms)
                        {
                            GroupDefinition gdef = kv.Key;
                            GroupGeometry ggeom = kv.Value;
                            // gy and gx are the instance's local up and right axes in world space.
                            // gx is made perpendicular to gy and normalized, and gz is their
                            // normalized cross product, which completes the frame.
                            var gy = ggeom.matrix.MultiplyVector(new Vector3d(0, 1, 0));
                            var gx = ggeom.matrix.MultiplyVector(new Vector3d(1, 0, 0));
                            if (gy.sqrMagnitude < 1e-10)
                                continue;   /* weird */
                            gx = Vector3d.ProjectOnPlane(gx, gy);  /* in case skewed */
                            if (gx.sqrMagnitude < 1e-10)
                                continue;   /* edge-on? really? */
                            gx = gx.normalized;
                            var gz = Vector3d.Cross(gx, gy);  /* should be exactly normalized since gx and gy are */
                            gz = gz.normalized;

                            /* gz is still only *estimate* of up norm, better fix some error */
                            var postowards = ggeom.matrix.ExtractPosition() - towards;
                            postowards = Vector3d.ProjectOnPlane(postowards, gy);
                            var postowards_mag = postowards.magnitude;
                            /* in case towards is very close to the edit object, such that the pointing
                             * direction is unrefinable due to not being at least approximately
                             * perpendicular - esp. for the pen object in VR stroke edit mode
                             */
                            if (postowards_mag < 0.001)
                                continue;

                            // The unit offset split into its gx and gz components. Because the
                            // flattened offset lies in the plane spanned by gx and gz, the pair
                            // has length close to one. Example: an instance lying along +gz from
                            // the target point gives about (0, 1).
                            double right_pos_x = Vector3d.Dot(postowards, gx) / postowards_mag;
                            double right_pos_z = Vector3d.Dot(postowards, gz) / postowards_mag;

                            entity.Add(SET_ENTITY_AUTO_ROTATE_INST);
                            entity.Add(gdef.group_id);
                            entity.Add(right_pos_x);
                            entity.Add(right_pos_z);
                        }

                        byte[] raw_entity = new byte[entity.Count * 8];
                        Buffer.BlockCopy(entity.ToArray(), 0, raw_entity, 0, raw_entity.Length);
                        // Called directly because this closure already runs on the request worker.
                        // Its assert expects the holder to be waiting for data, which the
                        // RStartUpdate above arranged.
                        _Th_AddEntities(cdef, raw_entity);
                    });
                }

                RFlush(orient_anim_only: true);
            }

        }

        /// <summary>
        /// Replaces a definition's content for the current cycle. Flag bit 1 marks the definition
        /// as always facing the camera; no other flag bit is read here. The old definitions get
        /// entity id 0 before Th_BuildNewRawData swaps in a new list, and Th_ResumeWalking then
        /// renders every group that was waiting on this definition.
        /// </summary>
        public void RSetEntities(int cdef_id, byte[] rawdata, Vector3d[] bounds_estimate=null, int flags=0,
                                 string name=null, QDynComp[] dyncomps=null)
        {
            PushRequest(() =>
            {
                if (shutdown)
                    return;
                ComponentDefinition cdef = Th_FindCDef(cdef_id);
                cdef.cdef_name = name;
                // The definition must have been listed in this cycle's RStartUpdate.
                Debug.Assert(cdef._build_flag.cookie == cookie_wait_for_data);
                geometry.Th_SetAlwaysFacingCamera(cdef, (flags & 1) != 0);
                cdef.SetExternalCDefBounds(bounds_estimate);
                if (cdef.face_edge_definitions != null)
                    foreach (FaceEdgeDefinition fdef in cdef.face_edge_definitions)
                    {
                        fdef.entity_id = 0;
                    }
                Th_BuildNewRawData(cdef, rawdata, dyncomps, incremental: false);
                Th_ResumeWalking(cdef);
            });
        }

        /// <summary>
        /// Incremental variant: the raw data starts with a count and a list of replaced entity ids,
        /// as decoded by Th_BuildNewRawData.
        /// </summary>
        public void RAddEntities(int cdef_id, byte[] rawdata, Vector3d[] bounds_estimate=null, string name=null, QDynComp[] dyncomps=null)
        {
            PushRequest(() =>
            {
                if (shutdown)
                    return;
                ComponentDefinition cdef = Th_FindCDef(cdef_id);
                cdef.cdef_name = name;
                _Th_AddEntities(cdef, rawdata, bounds_estimate, dyncomps);
            });
        }

        /// <summary>
        /// Needs an existing face_edge_definitions list, because the incremental decode compacts
        /// that list in place rather than replacing it.
        /// </summary>
        private void _Th_AddEntities(ComponentDefinition cdef, byte[] rawdata, Vector3d[] bounds_estimate=null,
                                            QDynComp[] dyncomps=null)
        {
            Debug.Assert(cdef._build_flag.cookie == cookie_wait_for_data);
            Debug.Assert(cdef.face_edge_definitions != null);
            cdef.SetExternalCDefBounds(bounds_estimate);
            Th_BuildNewRawData(cdef, rawdata, dyncomps, incremental: true);
            Th_ResumeWalking(cdef);
        }

        /// <summary>
        /// Queued like every other request, so a removal takes effect only after the requests
        /// pushed before it.
        /// </summary>
        public void RRemoveCDefs(int[] id_list)
        {
            PushRequest(() =>
            {
                foreach (int cdef_id in id_list)
                {
                    geometry.Th_RemoveComponentDefinitionId(cdef_id);
                }
            });
        }

        public void RSetLayersForCloud(Model.Layer[] layers)
        {
            // The layer list and the recursion flag take effect in the next walk and last until
            // the next flush clears the flag.
            PushRequest(() =>
            {
                show_layers = layers;
                recurse_all_groups = true;
            });
        }

        /********** The cache of outstanding update requests **********/
        List<GroupGeometry> pending_walk = new List<GroupGeometry>();

        /// <summary>
        /// Closures from the R methods, run in turn by Th_ProcessRequests.
        /// </summary>
        private TwoEndedQueue<ThreadStart> update_requests = new TwoEndedQueue<ThreadStart>();
        /// <summary>
        /// Keyed by a definition's version object as it was before an incremental update.
        /// Th_UpdateGroupGeomFromCDef looks up a group's stored version here to reuse its
        /// geometries.
        /// </summary>
        private Dictionary<object, UpdateCDef> record_add_entities = new Dictionary<object, UpdateCDef>();

        /// <summary>
        /// Work for the BVH thread. An operation of 0 or more is an add that starts at that index;
        /// the UPDATEBVH codes are negative.
        /// </summary>
        private TwoEndedQueue<UpdateBVHTree> queue_bvhtree = new TwoEndedQueue<UpdateBVHTree>();

        /// <summary>
        /// num_groups is written by the request worker and read by the BVH worker.
        /// num_groups_processed is used only on the BVH thread.
        /// </summary>
        private volatile int num_groups;
        private int num_groups_processed;

        /// <summary>
        /// Both workers start here, so requests and BVH updates can be queued as soon as
        /// construction ends. max_detail_level is the last index of geometry.large_sketches.
        /// </summary>
        public GeomBkgndThread(Geometry geometry, BVH.BVH bvh_tree)
        {
            this.geometry = geometry;
            max_detail_level = geometry.large_sketches.Length - 1;
            splash_screen = SceneLoader.Get<SplashScreen>();
            this.bvh_tree = bvh_tree;
            bkgnd_threads = new Thread[] { BkgndThread.Start(Th_ProcessRequests),
                                           BkgndThread.Start(Th_UpdateBVHTree) };
        }

        private void PushRequest(ThreadStart req)
        {
            update_requests.Enqueue(req);
        }

        /// <summary>
        /// Runs forever, handling one request at a time and holding the _updates_rwlock write lock
        /// for each request's full duration. Readers of that lock never see a request half-done.
        /// The loop ends only when RShutdown's queued abort runs.
        /// </summary>
        private void Th_ProcessRequests()
        {
            var rwlock = geometry._updates_rwlock;

            while (true)
            {
                ThreadStart req = update_requests.BlockDequeue();
                rwlock.EnterWriteLock();
                try
                {
                    req();
                }
                finally { rwlock.ExitWriteLock(); }
            }
        }

        /// <summary>
        /// Looks up a definition by id and passes along a flag carrying the current wait cookie.
        /// The image case calls this with a null id.
        /// </summary>
        private ComponentDefinition Th_FindCDef(int? id)
        {
            ComponentDefinitionReadyFlag flag = new ComponentDefinitionReadyFlag { cookie = cookie_wait_for_data };
            return geometry.Th_FindComponentDefinitionFromId(id, flag);
        }

        private IEnumerable<ComponentDefinition> Th_AllComponentDefinitions()
        {
            /* SLOW!!! */
            return geometry.Th_AllComponentDefinitions();
        }

        /* On reception of data from the server, executed in the data thread */
        private LargeSketch.Visibility FetchVisibility(GroupGeometry ggeom)
        {
            // The edited group is made current and shown as Regular only when every ancestor
            // except the root is in parents_of_active_group. Example: with path {5, 9}, group 9
            // under group 5 under the root qualifies, while a group 9 under a group 7 falls
            // through to the normal rules.
            if (ggeom.gdef.group_id == top_active_group)
            {
                bool yes = true;
                GroupGeometry scan = ggeom.parent;
                if (scan != null)
                    for (; scan.parent != null; scan = scan.parent)
                        if (!parents_of_active_group.Contains(scan.gdef.group_id))
                        {
                            yes = false;
                            break;
                        }
                if (yes)
                {
                    geometry._ChangeCurrentGroup(ggeom);
                    return LargeSketch.Visibility.Regular;
                }
            }

            // The root takes the global outside visibility. Any other group is either hidden by
            // its layer or inherits its parent's visibility. Parents are always processed before
            // their children are queued, so the inherited value is already up to date.
            if (ggeom.parent == null)
                return visibility_outside_current;
            else
            {
                if (show_layers != null)
                {
                    int layer = ggeom.gdef.group_layer;
                    // Negative layers, including the -1 used when no layer field was sent, and
                    // indices past the end of the layer list skip the test.
                    if (layer >= 0 && layer < show_layers.Length && !show_layers[layer].visible)
                        return LargeSketch.Visibility.Hidden;
                }
                return ggeom.parent.visibility;
            }
        }

        /// <summary>
        /// Processes queued groups until none remain. A group not marked for update only has its
        /// visibility corrected, and its children are queued only when that visibility changed,
        /// recurse_all_groups is set, or the group is on the edited path. A marked group takes one
        /// of three routes. If its definition awaits data, it joins rendered_groups and its subtree
        /// waits. If the definition has new data or the group was never rendered, it is rebuilt.
        /// Otherwise it keeps its geometry and its children are queued.
        /// </summary>
        private void Th_WalkPending()
        {
            while (pending_walk.Count > 0)
            {
                GroupGeometry ggeom = pending_walk.Pop();
                LargeSketch.Visibility visibility = FetchVisibility(ggeom);
                if (!ggeom._needs_update)
                {
                    /* change visibility, but don't call Th_UpdateGroupGeomFromCDef() */
                    if (visibility != ggeom.visibility)
                        Th_ChangeGeometries(ggeom, visibility);
                    else if (!recurse_all_groups && !parents_of_active_group.Contains(ggeom.gdef.group_id))
                    {
                        /* children checks aren't needed in this case */
                        continue;
                    }
                    /* check if any changes... */

                        pending_walk.AddRange(ggeom.children);
                }
                else
                {
                    if (shutdown)
                        return;
                    ggeom._needs_update = false;

                    ComponentDefinition cdef = ggeom.gdef.cdef;
                    cdef.ClearGlobalBounds();
                    // The descent stops at a waiting definition. Th_UpdateGroupGeomFromCDef
                    // reaches that group's children later, once entities arrive through
                    // Th_ResumeWalking.
                    if (cdef._build_flag.cookie == cookie_wait_for_data)
                        cdef.rendered_groups.Add(ggeom);
                    else
                    if (cdef._build_flag.cookie == cookie_got_data || !ggeom.HasGotRenderedGeometries)
                    {
                        Th_UpdateGroupGeomFromCDef(ggeom, visibility);
                    }
                    else
                    {
                        if (ggeom.visibility != visibility)
                            Th_ChangeGeometries(ggeom, visibility);

                        // The group is unchanged, but its children are still queued because their
                        // own definitions may be marked.
                        pending_walk.AddRange(ggeom.children);
                    }
                }
            }
        }

        /// <summary>
        /// Marks the definition as having data and rebuilds every group waiting on it. The list is
        /// copied first because the rebuilds add child groups to rendered_groups lists and remove
        /// others, and one of those lists may be this definition's own. Children queued by the
        /// rebuilds are then walked.
        /// </summary>
        private void Th_ResumeWalking(ComponentDefinition cdef)
        {
            cdef._build_flag.cookie = cookie_got_data;

            var rendered_groups = new List<GroupGeometry>(cdef.rendered_groups);

            for (int i = rendered_groups.Count - 1; i >= 0; --i)
            {
                if (shutdown)
                    return;
                GroupGeometry ggeom = rendered_groups[i];
                LargeSketch.Visibility visibility = FetchVisibility(ggeom);
                Th_UpdateGroupGeomFromCDef(ggeom, visibility);
                /* Do *not* change ggeom.visible and don't call
                 * Th_ChangeGeometries() or Th_ChangeVisibility():
                 * on next Flush(), the geometries have the correct
                 * visibility again even if these geometries do not
                 * have one.
                 */
            }
            Th_WalkPending();
        }

        private void Th_ClearAll()
        {
            pending_walk.Clear();
            record_add_entities.Clear();
        }

        /// <summary>
        /// Rebuilds one group's geometry. rendered_geoms has one slot per definition, and its first
        /// next_geoms slots hold geometries reused through an incremental record. The BVH update
        /// posted afterwards carries next_geoms as its start index, so only the slots from there on
        /// are added to the tree. The group's children are then matched against the definition's
        /// subgroups and queued for the walk.
        /// </summary>
        private void Th_UpdateGroupGeomFromCDef(GroupGeometry ggeom, LargeSketch.Visibility visibility)
        {
            /************* plan out the new version of the group *************/

            /* ggeom.gdef.cdef.face_edge_definitions will be our new geometries list.
             * It is containing FaceDefinition and EdgeDefinition objects all sharing
             * one FaceEdgeDefinition abstract interface, which has get MakeGeometry.
             */
            ComponentDefinition cdef = ggeom.gdef.cdef;
            List<FaceEdgeDefinition> new_geom_defs = cdef.face_edge_definitions;
            if (new_geom_defs == null)
            {
                /* No geometry received for this component definition */
                new_geom_defs = new List<FaceEdgeDefinition>();
            }
            // Reuse fits this size because an incremental decode keeps the surviving definitions,
            // in order, at the head of the list and appends new ones after them.
            AbstractGeometry[] rendered_geoms = new AbstractGeometry[new_geom_defs.Count];
            int next_geoms = 0;

            // The body runs once and break leaves after it; the return inside stops early on
            // shutdown.
            for (;;)
            {
                /* N.B. we update the rendered geometries here in Th_UpdateGroupGeomFromCDef(),
                 * in geometry generation thread.  But to do that, we need the
                 * _updates_rwlock.  Thread safety!
                 */

                AbstractGeometry[] old_rendered_geoms;
                object old_new_geomdefs_version;
                ggeom.Th_RenderedGeometries(out old_rendered_geoms, out old_new_geomdefs_version);
                if (old_rendered_geoms != null)
                {
                    /* look up if we're lucky with a recent incremental update */
                    UpdateCDef record;
                    // Reuse requires two things: the group's stored version must be a key recorded
                    // by an incremental decode, and that record's new version must be the
                    // definition's current one. If another update came in between, the versions
                    // differ and the group's geometry is torn down instead.
                    if (record_add_entities.TryGetValue(old_new_geomdefs_version, out record)
                        && record.new_version == cdef.face_edge_definitions_version)
                    {
                        /* We're lucky! */
                        Debug.Assert(old_rendered_geoms.Length == record.old_size);
                        List<int> removes = record.removes;

                        // removes is in ascending order, so a single merge pass splits the old
                        // geometries. Example: 5 old geometries with removes {1, 3} give
                        // rendered_geoms g0, g2, g4 with next_geoms 3, and rm_geoms g1, g3.
                        int iter = 0;
                        /* 0 <= iter < removes.Count or (iter == removes.Count && next_remove == -1) */
                        int next_remove = iter < removes.Count ? removes[iter] : -1;

                        AbstractGeometry[] rm_geoms = new AbstractGeometry[removes.Count];

                        for (int i = 0; i < old_rendered_geoms.Length; ++i)
                        {
                            var geom = old_rendered_geoms[i];

                            if (i == next_remove)
                            {
                                rm_geoms[iter++] = geom;
                                next_remove = iter < removes.Count ? removes[iter] : -1;
                                continue;
                            }
                            rendered_geoms[next_geoms++] = geom;
                        }
                        Debug.Assert(iter == removes.Count);
                        Debug.Assert(next_geoms == old_rendered_geoms.Length - removes.Count);

                        Th_RemoveGeometryList(ggeom, rm_geoms);
                        // Kept geometries need a visibility change only when the group's
                        // visibility differs from the new one.
                        if (ggeom.visibility != visibility)
                            Th_UpdateGeometriesInList(ggeom.GetLargeSketch(), visibility, rendered_geoms, next_geoms);
                    }
                    else
                    {
                        // No matching record: all old geometry is removed and next_geoms stays 0,
                        // so everything is made and added again.
                        Th_RemoveGroupGeometry(ggeom);
                    }

                    if (shutdown)
                        return;
                }
                break;
            }

            /* Display the group geometry */
            /* _Th_ChangeVisibility *before* we re-enter Th_RemoveGroupGeometry()
             * recursively in the middle of this function.  We need to call
             * Th_ChangeVisibility() before!
             */
            Th_ChangeVisibility(ggeom, visibility);

            // The detail level is set only the first time a group is rendered, so later rebuilds
            // keep it.
            if (!ggeom.HasGotRenderedGeometries)
                Th_InitializeDetailFlag(ggeom);

            GeomGroup geom_group = new GeomGroup();
            geom_group.large_sketch = ggeom.GetLargeSketch();
            geom_group.transform = ggeom.matrix;
            geom_group.MakeGeometries(ggeom, rendered_geoms, new_geom_defs, next_geoms);
            stat_egeoms += geom_group.stat_egeoms;
            stat_fgeoms += geom_group.stat_fgeoms;
            ++num_groups;

            // Posted even when nothing is new. An operation equal to the array length makes the
            // BVH thread add zero objects, but it still counts the group.
            queue_bvhtree.Enqueue(new UpdateBVHTree
            {
                operation = next_geoms,
                rendered_geoms = rendered_geoms,
            });

            /* Walk the subgroups.  */
            if (cdef.subgroups != null)
            {
                /* Make the new array */
                GroupGeometry[] new_children = new GroupGeometry[cdef.subgroups.Count];
                int next_child = 0;

                /* Copy the children that match gdef and remove the rest */
                foreach (GroupGeometry child_ggeom in ggeom.children)
                {
                    if (shutdown)
                        return;

                    GroupDefinition child_gdef;
                    // A child is kept only when subgroups maps its id to the very same
                    // GroupDefinition object. A replaced gdef, even one with equal content, gets a
                    // fresh child, and the old subtree is removed. Kept children register again on
                    // their definitions' rendered_groups.
                    if (cdef.subgroups.TryGetValue(child_ggeom.gdef.group_id, out child_gdef) &&
                        child_gdef == child_ggeom.gdef)
                    {
                        new_children[next_child++] = child_ggeom;
                        child_ggeom.gdef.cdef.rendered_groups.Add(child_ggeom);
                    }
                    else
                    {
                        /* Recursively remove and clean up after this child */
                        Th_RemoveGroupGeometryRecursively(child_ggeom);
                    }
                }
                /* Fill in the rest */
                if (next_child < new_children.Length)
                {
                    // _seen_flag marks the gdefs of kept children so the scan over subgroups
                    // creates geometry only for the others. The flags are cleared afterwards so
                    // the next call starts clean.
                    int end_children = next_child;
                    for (int i = 0; i < end_children; i++)
                        new_children[i].gdef._seen_flag = true;

                    foreach (KeyValuePair<int, GroupDefinition> kv in cdef.subgroups)
                    {
                        GroupDefinition gdef = kv.Value;
                        if (gdef._seen_flag)
                        {
                            /* nothing to do, this child is already fine */
                        }
                        else
                        {
                            // A child with the default material inherits its parent group's
                            // material. Its world matrix is the parent's matrix times gdef.matrix.
                            // It starts marked for update, so the walk builds it.
                            SourceMaterial material = gdef.material;
                            if (material.is_default_material)
                                material = ggeom.material;
                            GroupGeometry grggeom = new GroupGeometry(geometry, gdef, ggeom.matrix * gdef.matrix, material);
                            stat_ggeoms++;
                            grggeom.parent = ggeom;
                            grggeom._needs_update = true;
                            new_children[next_child++] = grggeom;
                            gdef.cdef.rendered_groups.Add(grggeom);
                        }
                    }
                    /* reset the '_seen_flag = true' at the start
                     * of this fill-in statement
                     */
                    for (int i = 0; i < end_children; i++)
                        new_children[i].gdef._seen_flag = false;
                    Debug.Assert(next_child == new_children.Length);
                }

                // Kept and new children both join the walk. Kept ones that are not marked only get
                // visibility checks there.
                pending_walk.AddRange(new_children);
                /* Set new children.  This also disconnects the old children,
                 * and their descendants are assumed still reachable from
                 * self->geometry->bvh_tree
                 */
                ggeom.children = new_children;
            }
            else if (ggeom.children.Length != 0)
            {
                // The definition now has no subgroups, so every child subtree is removed.
                foreach (GroupGeometry child in ggeom.children)
                    Th_RemoveGroupGeometryRecursively(child);
                ggeom.children = Array.Empty<GroupGeometry>();
            }
        }

        private void Th_UpdateGeometriesInList(LargeSketch large_sketch, LargeSketch.Visibility visibility, AbstractGeometry[] rendered_geoms, int end_index)
        {
            // Each geometry has a primary index in the large sketch and a second one only when
            // _ls_index2 is above 0. Null slots and slots from end_index onward are skipped.
            for (int i = 0; i < end_index; ++i)
            {
                AbstractGeometry geom = rendered_geoms[i];
                if (geom != null)
                {
                    large_sketch.ChangeGeometryVisibility(geom._ls_index1, visibility);
                    if (geom._ls_index2 > 0)
                        large_sketch.ChangeGeometryVisibility(geom._ls_index2, visibility);
                }
            }
        }

        public void Th_ChangeGeometries(GroupGeometry ggeom, LargeSketch.Visibility visibility)
        {
            /* Change the visibility of all the geometries belonging to 'ggeom'
             * to 'visibility'.  Doesn't check or change ggeom's children.
             */
            AbstractGeometry[] rendered_geoms;
            object unused;
            ggeom.Th_RenderedGeometries(out rendered_geoms, out unused);

            if (rendered_geoms != null)
                Th_UpdateGeometriesInList(ggeom.GetLargeSketch(), visibility, rendered_geoms, rendered_geoms.Length);
            Th_ChangeVisibility(ggeom, visibility);
        }

        private void Th_ChangeVisibility(GroupGeometry ggeom, LargeSketch.Visibility visibility)
        {
            // Besides storing the visibility, this triggers the refresh_cdef callback once, on the
            // first switch to Regular.
            ggeom.visibility = visibility;
            if (visibility == LargeSketch.Visibility.Regular &&
                ggeom._needs_default_texture_pos_update)
            {
                ggeom._needs_default_texture_pos_update = false;
                /* This happens only once.  Afterwards it explicitly should
                 * not be used anymore.
                 */
                if (refresh_cdef != null)
                    refresh_cdef(ggeom.gdef.cdef);
            }
        }

        /// <summary>
        /// Negative codes cannot collide with an add, whose operation is a start index of 0 or
        /// more.
        /// </summary>
        private const int UPDATEBVH_DONE = -1, UPDATEBVH_REMOVE = -2, UPDATEBVH_FINISH = -3;

        /// <summary>
        /// Removes the geometries from the large sketch at once, on this thread, and zeroes their
        /// indices so that 0 means not placed. BVH removal happens later, and the BVH thread
        /// reorders and overwrites entries of the array it receives.
        /// </summary>
        private void Th_RemoveGeometryList(GroupGeometry ggeom, AbstractGeometry[] geomlst)
        {
            LargeSketch large_sketch = ggeom.GetLargeSketch();
            foreach (AbstractGeometry geom in geomlst)
                if (geom != null)
                {
                    large_sketch.RemoveGeometry(geom._ls_index1);
                    geom._ls_index1 = 0;
                    if (geom._ls_index2 > 0)
                    {
                        large_sketch.RemoveGeometry(geom._ls_index2);
                        geom._ls_index2 = 0;
                    }
                }
            queue_bvhtree.Enqueue(new UpdateBVHTree
            {
                operation = UPDATEBVH_REMOVE,
                rendered_geoms = geomlst,
            });
        }

        /// <summary>
        /// The group is emptied before its old geometries are queued for removal, so it no longer
        /// counts as rendered.
        /// </summary>
        private void Th_RemoveGroupGeometry(GroupGeometry ggeom)
        {
            /* Remove the reference to the rendered_geoms from the
             * *parent* ggeom.
             */
            AbstractGeometry[] rendered_geoms;
            object unused;
            ggeom.Th_RenderedGeometries(out rendered_geoms, out unused);
            ggeom.Th_UpdateRenderedGeometries(null, null);
            /* Remove this ggeom's geometries in the parent's LargeSketch */
            Th_RemoveGeometryList(ggeom, rendered_geoms);
        }

        /// <summary>
        /// Removes children depth first, then this group's own geometry if it has any, and finally
        /// takes the group out of its definition's rendered_groups.
        /// </summary>
        private void Th_RemoveGroupGeometryRecursively(GroupGeometry ggeom)
        {
            foreach (GroupGeometry child in ggeom.children)
                Th_RemoveGroupGeometryRecursively(child);
            ggeom.children = Array.Empty<GroupGeometry>();

            if (ggeom.HasGotRenderedGeometries)
                Th_RemoveGroupGeometry(ggeom);

            ComponentDefinition cdef = ggeom.gdef.cdef;
            cdef.rendered_groups.Remove(ggeom); /* remove once */
        }

        private void Th_InitializeDetailFlag(GroupGeometry ggeom)
        {
            /* Called only in Th_UpdateGroupGeomFromCDef() when processing
             * the cdef for the first time.
             */
            float cdef_size = ggeom.gdef.cdef.BoundsSizeEstimate();
            int detail_level = max_detail_level;
            if (cdef_size > 0)
            {
                float total_size = (float)ggeom.matrix.RoughScaleSqrt3() * cdef_size;
                // The int cast truncates toward zero, and the result is clamped to [0,
                // max_detail_level]. Example: a size of 1 gives 6, a size of 8 gives 9 unless the
                // maximum is lower, and 0.01 gives about 0.06, so 0. A size estimate of 0 or less
                // keeps the maximum level.
                detail_level = (int)(Mathf.Log(total_size, 2) + 6.7f);
                if (detail_level > max_detail_level)
                    detail_level = max_detail_level;
                else if (detail_level < 0)
                    detail_level = 0;
            }
            Debug.Assert(!ggeom.HasGotRenderedGeometries);
            ggeom.detail_level = (byte)detail_level;
        }

        /// <summary>
        /// Scratch store of the current decode's edges, keyed by entity id. The first pass fills
        /// it, loop extraction marks edges as used in a face, and the edges left over become
        /// standalone edges. It is set to null when a decode completes.
        /// </summary>
        Dictionary<int, SourceEdge> source_edges;

        /* edge entity flags */
        const int HAS_HIDDEN_FIELD = 32, HAS_FACE_FIELDS = 64, HAS_SOFT_FIELD = 128, HAS_NORMAL_FIELDS = 256, HAS_DETAIL_FIELD = 512;
        /* instance entity flags */
        const int COMPONENT_RESET_ROTATION = 32, COMPONENT_IS_ANIMATED = 64, GROUP_LAYER_IN_COMM = 128, LOCKED_GROUP = 256;
        /* face entity flags */
        const int HAS_FORWARD_UVS = 32, HAS_BACKWARD_UVS = 64;
        /* text entity flags */
        const int TEXT_SHOW_LEADER = 32, TEXT_ARROW_TIP = 64, TEXT_POINT_TIP = 128, TEXT_NOTE_SOUND = 256;
        /* loop edge flags */
        const byte EDGE_FLAG_IS_SOFT = 1, EDGE_FLAG_HAS_NORMAL = 2, EDGE_FLAG_CURVE = 4;
        /// <summary>
        /// Tag that RReorientComponentInstances writes before each group id and direction pair.
        /// </summary>
        const int SET_ENTITY_AUTO_ROTATE_INST = 4127;

        /// <summary>
        /// Layout: entries 0 to 2 are pos1 and 3 to 5 are pos2. If normals are present, they follow
        /// at 6 to 8 and 9 to 11. The detail field sits at 12 when normals are present and at 6
        /// otherwise, and its bit 1 marks the edge as a curve. A later edge with the same id
        /// overwrites an earlier one.
        /// </summary>
        private void Th_AddSourceEdge(QEntity qent, byte[] rawdata)
        {
            int vis = 0;
            if ((qent.flags & HAS_DETAIL_FIELD) != 0)
                vis = qent.ExtractInt(rawdata, (qent.flags & HAS_NORMAL_FIELDS) != 0 ? 6 * 2 : 6);
            SourceEdge euse = new SourceEdge
            {
                pos1 = qent.ExtractVector(rawdata, 0),
                pos2 = qent.ExtractVector(rawdata, 3),
                hidden = (qent.flags & HAS_HIDDEN_FIELD) != 0,
                used_in_face = (qent.flags & HAS_FACE_FIELDS) != 0,
                soft = (qent.flags & HAS_SOFT_FIELD) != 0,
                curve = (vis & 1) != 0,
            };
            if ((qent.flags & HAS_NORMAL_FIELDS) != 0)
            {
                euse.smooth = true;
                euse.normal1 = qent.ExtractVector_NoScale(rawdata, 6);
                euse.normal2 = qent.ExtractVector_NoScale(rawdata, 9);
            }
            source_edges[qent.id] = euse;
        }

        /// <summary>
        /// Decodes raw entities into a definition in two passes over the data. The first pass
        /// collects edges and, when incremental, the ids being replaced; the second builds faces,
        /// instances, images, texts and transformed group copies. Edges used by no face and not
        /// hidden become standalone edge definitions. An incremental decode keeps the surviving old
        /// definitions in place and records which old positions were removed, for geometry reuse.
        /// </summary>
        private void Th_BuildNewRawData(ComponentDefinition cdef, byte[] rawdata,
                                        QDynComp[] dyncomps, bool incremental)
        {
            /* Called to duplicate and adjust data from the network 'rawdata'
             * into 'cdef'.
             */
            cdef.ClearThisLevelBounds();

            /* Set up a version number, so that the geometry generator thread
             * can handle incremental updates without parsing 'rawdata' twice.
             */
            object cur_version = cdef.face_edge_definitions_version;
            // The previous version object becomes the key of the incremental record below, and the
            // new object marks the list as changed.
            cdef.face_edge_definitions_version = new System.Object();

            QEntity qent = new QEntity();
            /* Gather information in several parts.  E.g. edge_uses are gathered
             * in a separate 'source_edges' dictionary from which the actual
             * EdgeDefinitions that are going to be rendered are built.
             */
            source_edges = new Dictionary<int, SourceEdge>();
            HashSet<int> new_ids = null;
            int end = 0;
            int read_pos;

            /* these are only used for incremental updates */
            List<FaceEdgeDefinition> cdef_old_facesedges;
            int write_index, read_index, count;
            List<int> removes;

            /* For incremental updates, the raw data starts with id_len
             * followed by id_len entity ids.
             */
            if (incremental)
            {
                // The first double is the count of listed ids, clamped so it never reads past the
                // data. Example: 40 bytes allow at most 4 ids, and a negative count gives none.
                int id_len = (int)BitConverter.ToDouble(rawdata, 0);
                id_len = Math.Max(0, Math.Min(id_len, rawdata.Length / 8 - 1));
                new_ids = new HashSet<int>();
                for (int i = 0; i < id_len; i++)
                    new_ids.Add((int)BitConverter.ToDouble(rawdata, 8 * (1 + i)));

                // Subgroups with a listed id are dropped, so only instance entries sent in this
                // data can bring them back.
                if (cdef.subgroups != null)
                {
                    /* Remove any subgroup having the same id as a new group */
                    foreach (GroupDefinition gdef in new List<GroupDefinition>(cdef.subgroups.Values))
                    {
                        if (new_ids.Contains(gdef.group_id))
                        {
                            cdef.subgroups.Remove(gdef.group_id);
                        }
                    }
                }

                /* Don't read rawdata[0:8*(1+id_len)], that's already decoded. */
                end = 8 * (1 + id_len);

                /* First pass: collect the source edges, and the ids of all
                 * the entities being replaced.
                 */
                read_pos = end;
                // Every parsed entity's id is added as well, so any old definition whose entity is
                // sent again is removed, not only the listed ones.
                while (read_pos < rawdata.Length)
                {
                    var kind = qent.ParseNext(rawdata, ref read_pos);
                    new_ids.Add(qent.id);
                    if (kind == QEntity.Keyframe.Type.Edge)
                        Th_AddSourceEdge(qent, rawdata);
                }

                /* Catalog the current ids */
                
                cdef_old_facesedges = cdef.face_edge_definitions;  /* our current list */
                // read_index first skips the unchanged leading definitions; compaction starts at
                // the first one to be removed.
                read_index = 0;
                count = cdef_old_facesedges.Count;

                /* skip over unchanged Definitions (usually none). */
                while (read_index < count && !new_ids.Contains(cdef_old_facesedges[read_index].entity_id))
                    /* what about edge-in-(old)face? but there aren't any of those here */
                    ++read_index;

                /* scan down the Definitions and remove deleted edges */
                write_index = read_index;
                /* 0 <= read_index < count */
                removes = new List<int>();
                // In-place compaction. removes receives the removed positions of the old list in
                // ascending order, and those positions match the old rendered geometry slots.
                // Example: old ids [10, 11, 12, 13] with 11 and 13 re-sent give the list [10, 12]
                // and removes {1, 3}.
                for (; read_index < count; ++read_index)
                {
                    FaceEdgeDefinition edge = cdef_old_facesedges[read_index];
                    if (!new_ids.Contains(edge.entity_id))
                        cdef_old_facesedges[write_index++] = edge;
                    else
                    {
                        edge.entity_id = 0;
                        removes.Add(read_index);
                    }
                }
                cdef_old_facesedges.RemoveRange(write_index, cdef_old_facesedges.Count - write_index);

                // Text definitions are compacted the same way, but no removal positions are
                // recorded for them.
                if (cdef.text_definitions != null)
                {
                    /* same thing for text notes, sigh */
                    List<TextDefinition> text = cdef.text_definitions;
                    int r_index = 0, wr_index;
                    int tcount = text.Count;
                    while (r_index < tcount && !new_ids.Contains(text[r_index].entity_id))
                        r_index++;
                    for (wr_index = r_index; r_index < tcount; ++r_index)
                    {
                        TextDefinition txt = text[r_index];
                        if (!new_ids.Contains(txt.entity_id))
                            text[wr_index++] = txt;
                        else
                            txt.entity_id = 0;
                    }
                    text.RemoveRange(wr_index, text.Count - wr_index);
                }
                /* Remember that we've done an incremental update.  This
                 * allows skipping some of Th_UpdateGroupGeomFromCDef()'s
                 * overhead, in the specific geometry-editing-worth-it case.
                 */
                if (cur_version != null)
                {
                    // The record pairs the version the old geometries were built against with the
                    // new version, the old list length and the removed positions. A definition
                    // decoded for the first time has no previous version and gets no record.
                    record_add_entities.Add(cur_version, new UpdateCDef {
                        old_size = count,
                        new_version = cdef.face_edge_definitions_version,
                        removes = removes,
                    });
                }
            }
            else
            {
                // A full decode reads from offset 0, with no id list, and discards the old
                // subgroups, definitions and texts.
                read_pos = end;
                while (read_pos < rawdata.Length)
                    if (qent.ParseNext(rawdata, ref read_pos) == QEntity.Keyframe.Type.Edge)
                        Th_AddSourceEdge(qent, rawdata);

                cdef.subgroups = null;
                cdef.face_edge_definitions = new List<FaceEdgeDefinition>();
                cdef.text_definitions = null;
            }
            stat_gdefbytes += rawdata.Length;

            /* Start real decoding.
             * Fetch the dynamic attrs for group defs.
             */
            Dictionary<int, string[]> dyn_comp_attrs = null;
            // Attribute arrays keyed by group id. When an id repeats, the later entry wins.
            if (dyncomps != null && dyncomps.Length != 0)
            {
                dyn_comp_attrs = new Dictionary<int, string[]>();
                foreach (QDynComp qdc in dyncomps)
                    dyn_comp_attrs[qdc.id] = qdc.attrs;
            }

            // The second pass rereads the entities from end; the face loops look up edges
            // collected in the first pass.
            for (read_pos = end; read_pos < rawdata.Length;)
            {
                if (shutdown)
                    return;

                switch (qent.ParseNext(rawdata, ref read_pos))
                {
                    case QEntity.Keyframe.Type.Face:
                        // A face that references an edge missing from source_edges, or that has a
                        // loop with fewer than 2 edges, throws KeyNotFoundException and is skipped
                        // with a warning.
                        try
                        {
                            FaceDefinition face_def = Th_BuildFaceDefinition(rawdata, qent);
                            cdef.face_edge_definitions.Add(face_def);
                            stat_fdefs++;
                        }
                        catch (KeyNotFoundException)
                        {
                            Debug.LogWarning("Bogus face, or missing edges of face");
                        }
                        break;

                    case QEntity.Keyframe.Type.Instance:
                        {
                            // Instance layout: entry 0 is the definition id, 1 the material index,
                            // and 2 to 17 the transform. Entry 18 onward is optional animation
                            // data, and the layer field follows whatever was read.
                            int cdef_id = qent.ExtractInt(rawdata, 0);
                            SourceMaterial material = Th_GetMaterialFromIndex(qent.ExtractInt(rawdata, 1));
                            Matrix4x4d transform = QCommand.Matrix(qent.ExtractTransform(rawdata, 2));
                            ComponentDefinition instance_cdef = Th_FindCDef(cdef_id);
                            instance_cdef.is_component_instance = (qent.flags & COMPONENT_RESET_ROTATION) != 0;
                            GroupDefinition gdef;
                            // An existing gdef is kept only when its definition, matrix and
                            // material all match; otherwise a new gdef replaces the entry under
                            // the same id.
                            if (cdef.subgroups != null && cdef.subgroups.TryGetValue(qent.id, out gdef)
                                && gdef.cdef == instance_cdef && gdef.matrix == transform
                                && gdef.material == material)
                            {
                                /* We already have a matching gdef.  Leave it.  This is a
                                 * simplification that also ensures that two consecutive
                                 * updates identifying the same group actually have the
                                 * same reference 'gdef' in two different GroupGeometry.
                                 */
                            }
                            else
                            {
                                gdef = new GroupDefinition {
                                    group_id = qent.id,
                                    cdef = instance_cdef,
                                    parent_cdef = cdef,
                                    matrix = transform,
                                    material = material,
                                };
                                stat_gdefs++;
                                if (cdef.subgroups == null)
                                    cdef.subgroups = new Dictionary<int, GroupDefinition>();
                                /* Track the group def */
                                cdef.subgroups[qent.id] = gdef;
                                /* No rendered_group to track here */
                            }
                            gdef.animation = null;
                            gdef.locked = (qent.flags & LOCKED_GROUP) != 0;
                            // read_data is the index of the next unread entry and therefore where
                            // the layer field sits. The value -1 means that position is unknown,
                            // so no layer is read.
                            int read_data = 18;
                            if ((qent.flags & COMPONENT_IS_ANIMATED) != 0)
                            {
                                read_data = -1;
                                GroupDefinition.Animation.EVariable which = (GroupDefinition.Animation.EVariable)
                                    qent.ExtractInt(rawdata, 18);
                                // Variables ordered before ANGLE_1 are scaled by QCommand.INCH;
                                // the others are used as sent.
                                double multiplier = which < GroupDefinition.Animation.EVariable.ANGLE_1 ? QCommand.INCH : 1;
                                gdef.animation = new GroupDefinition.Animation {
                                    variable = which,
                                    current = qent.ExtractDouble(rawdata, 19) * multiplier,
                                    minimum = qent.ExtractDouble(rawdata, 20) * multiplier,
                                    maximum = qent.ExtractDouble(rawdata, 21) * multiplier,
                                };
                                // Speed and ease values are read only when all three entries, 22
                                // to 24, are present.
                                if (qent.num_entries >= 22 + 3)
                                {
                                    float speed = (float)qent.ExtractDouble(rawdata, 22);
                                    float ease_in = (float)qent.ExtractDouble(rawdata, 23);
                                    float ease_out = (float)qent.ExtractDouble(rawdata, 24);
                                    gdef.animation.speed = speed;
                                    gdef.animation.ease_in = ease_in;
                                    gdef.animation.ease_out = ease_out;
                                }
                                if (qent.num_entries >= 26)
                                {
                                    int length = qent.ExtractInt(rawdata, 25);
                                    // A sequence needs at least 3 values, all within the entity.
                                    // Example: 30 entries with length 4 read entries 26 to 29.
                                    // read_data becomes 26 plus length even when the sequence is
                                    // rejected.
                                    if (length >= 3 && (length <= qent.num_entries - 26))
                                    {
                                        float[] values = new float[length];
                                        for (int i = 0; i < length; ++i)
                                            values[i] = (float)(qent.ExtractDouble(rawdata, 26 + i) * multiplier);
                                        gdef.animation.sequence = values;
                                    }
                                    read_data = 26 + length;
                                }
                            }
                            gdef.group_layer = -1;
                            if (read_data != -1 && ((qent.flags & GROUP_LAYER_IN_COMM) != 0))
                                gdef.group_layer = qent.ExtractInt(rawdata, read_data++);
                            string[] attribs;
                            if (dyn_comp_attrs != null && dyn_comp_attrs.TryGetValue(qent.id, out attribs))
                            {
                                Dictionary<string, string> new_attribs = new Dictionary<string, string>();
                                // Attributes come as key and value pairs. A trailing key without a
                                // value is ignored, and a repeated key keeps its last value.
                                for (int ind = 1; ind < attribs.Length; ind += 2)
                                    new_attribs[attribs[ind - 1]] = attribs[ind];
                                gdef.dyn_comp_attributes = new_attribs;
                            }
                            else gdef.dyn_comp_attributes = null;
                        }
                        break;

                    case QEntity.Keyframe.Type.Image:
                        {
                            // Image layout: entry 0 is the material index, 1 to 16 the transform,
                            // and 17 the optional layer field.
                            SourceMaterial material = Th_GetMaterialFromIndex(qent.ExtractInt(rawdata, 0));
                            Matrix4x4d transform = QCommand.Matrix(qent.ExtractTransform(rawdata, 1));
                            int read_data = 17;
                            GroupDefinition gdef;
                            if (cdef.subgroups != null && cdef.subgroups.TryGetValue(qent.id, out gdef)
                             && gdef.cdef.is_image && gdef.matrix == transform
                             && gdef.material == material)
                            {
                                /* We already have a matching gdef.  Leave it.  This is a
                                 * simplification that also ensures that two consecutive
                                 * updates identifying the same group actually have the
                                 * same reference 'gdef' in two different GroupGeometry.
                                 */
                            }
                            else
                            {
                                gdef = new GroupDefinition {
                                    group_id = qent.id,
                                    cdef = Th_FindCDef(null),
                                    parent_cdef = cdef,
                                    matrix = transform,
                                    material = material,
                                };
                                if (cdef.subgroups == null)
                                    cdef.subgroups = new Dictionary<int, GroupDefinition>();
                                /* Track the group def */
                                cdef.subgroups[qent.id] = gdef;
                                /* No rendered_group to track here */
                            }
                            gdef.group_layer = -1;
                            if ((qent.flags & GROUP_LAYER_IN_COMM) != 0)
                                gdef.group_layer = qent.ExtractInt(rawdata, read_data++);

                            /* The image group itself uses the default material */
                            gdef.material = Th_GetMaterialFromIndex(-1);
                            // A rectangle in the XZ plane at y = 0 with the image material's size,
                            // used both as the face loop and as its plane origin, with a -Y
                            // normal. Each of the 4 edge flags equals EDGE_FLAG_IS_SOFT.
                            Vector3d[] bounds_estimate = { new Vector3d(0, 0, 0), new Vector3d(0, 0, material.height_meters),
                                                           new Vector3d(material.width_meters, 0, material.height_meters),
                                                           new Vector3d(material.width_meters, 0, 0) };
                            byte[] dummy_flags = { 1, 1, 1, 1 };
                            var loop = new FaceDefinition.Loop(bounds_estimate, dummy_flags, null);
                            VRSketch4.AffineSpace.Plane frame = VRSketch4.AffineSpace.Plane.FromPointAndNormal(bounds_estimate[0], new Vector3d(0, -1, 0));
                            var face_def = new FaceDefinition(1, loop, null, frame, material, material, false);
                            face_def.uv1 = face_def.uv2 = new Vector3[] { new Vector3(0, 0, 1), new Vector3(39.37008f, 0, 0), new Vector3(0, 39.37008f, 0), new Vector3(0, 39.37008f, 0) };

                            /* Fake a component definition */
                            gdef.cdef.face_edge_definitions = new List<FaceEdgeDefinition> { face_def };
                            gdef.cdef.is_image = true;    /* tell the geometry thread */
                            // The got cookie lets the walk render the image at once instead of
                            // waiting for entities.
                            gdef.cdef._build_flag.cookie = cookie_got_data;   /* no more data to fetch */
                        }
                        break;

                    case QEntity.Keyframe.Type.Diddle:
                        {
                            GroupDefinition gdef;
                            // Applies only to a group id already present in subgroups; other ids
                            // are ignored.
                            if (cdef.subgroups != null && cdef.subgroups.TryGetValue(qent.id, out gdef))
                            {
                                /* gdef->cdef->... we can break sharing of children,
                                 * but we don't have to, since we don't modify them.
                                 */
                                double x = qent.ExtractDouble(rawdata, 0), z = qent.ExtractDouble(rawdata, 1);
                                // The gdef is copied, so the walk's reference comparison sees a
                                // new object and rebuilds that child. The matrix built from x and
                                // z keeps Y and turns within the XZ plane; it is a pure rotation
                                // when x squared plus z squared is 1.
                                gdef = new GroupDefinition(gdef);
                                gdef.matrix *= Matrix4x4d.GetMatrixFrom3x3(new Vector3d(z, 0, -x),
                                                                           new Vector3d(0, 1, 0),
                                                                           new Vector3d(x, 0, z));
                                cdef.subgroups[qent.id] = gdef;
                            }
                        }
                        break;

                    case QEntity.Keyframe.Type.Text:
                        {
                            TextDefinition text_def = Th_BuildTextDefinition(rawdata, qent);
                            if (cdef.text_definitions == null)
                                cdef.text_definitions = new List<TextDefinition>();
                            cdef.text_definitions.Add(text_def);
                            // Sets the geometry-wide text flag; nothing here clears it again.
                            geometry.any_text_note = true;
                        }
                        break;

                    default:
                        /* something wrong? */
                        break;
                }
            }

            /* Handle the rest of source_edges
             */
            foreach (var kv in source_edges)
            {
                SourceEdge euse = kv.Value;
                // Runs after every face has marked its edges, so only edges no face uses and that
                // are not hidden are drawn on their own.
                if (!euse.used_in_face && !euse.hidden)
                {
                    EdgeDefinition edge_def = Th_BuildEdgeDefinition(kv.Key, euse);
                    cdef.face_edge_definitions.Add(edge_def);
                    stat_edefs++;
                }
            }

            source_edges = null;
        }

        EdgeDefinition Th_BuildEdgeDefinition(int edge_id, SourceEdge euse)
        {
            // A curve edge gets the curve-specific definition; otherwise a plain edge definition
            // is built.
            if (euse.curve)
                return new EdgeCurveDefinition(edge_id, euse.pos1, euse.pos2);
            return new EdgeDefinition(edge_id, euse.pos1, euse.pos2);
        }

        /// <summary>
        /// Face layout: entries 0 to 2 hold the normal, 3 the front material index and 4 the back
        /// one, and UV data for each side starts at 5. Loops are read one after another until
        /// FaceNextLoop sets pos to -1; the first loop is the outer one passed separately.
        /// has_normals is true if any loop carries custom normals.
        /// </summary>
        private FaceDefinition Th_BuildFaceDefinition(byte[] rawdata, QEntity qent)
        {
            /************* Collect loop endpoints (positive, negative in legacy net packets) *************/
            int pos = qent.GetFirstLoopPosition();
            FaceDefinition.Loop first_loop = Th_ExtractLoop(qent.FaceNextLoop(rawdata, ref pos));
            bool has_normals = first_loop.HasCustomNormals;
            FaceDefinition.Loop[] other_loops = null;
            if (pos != -1)
            {
                var others = new List<FaceDefinition.Loop>();
                while (pos != -1)
                {
                    FaceDefinition.Loop loop = Th_ExtractLoop(qent.FaceNextLoop(rawdata, ref pos));
                    has_normals |= loop.HasCustomNormals;
                    others.Add(loop);
                }
                other_loops = others.ToArray();
            }
            Vector3d face_normal = qent.ExtractVector_NoScale(rawdata, 0);
            face_normal = face_normal.normalized;

            // The face plane passes through the first vertex of the first loop and uses the
            // normalized sent normal.
            var frame = AffineSpace.Plane.FromPointAndNormal(first_loop[0], face_normal);
            SourceMaterial material_forward = Th_GetMaterialFromIndex(qent.ExtractInt(rawdata, 3));
            SourceMaterial material_backward = Th_GetMaterialFromIndex(qent.ExtractInt(rawdata, 4));
            Debug.Assert(qent.id != 0);
            var face_def = new FaceDefinition(qent.id, first_loop, other_loops, frame, material_forward, material_backward,
                                              has_normals);

            /* These are the QMessage-UV based texture support, which also support
             * local materials attached on FaceDefinitions.
             */

            int pos5 = 5;
            /* Top face uses material-space forward orientation */
            double[] uvs_forward = qent.ExtractUVs(rawdata, ref pos5, HAS_FORWARD_UVS);
            // Each side's UV block is present only when its flag bit is set; pos5 advances past
            // whatever was read.
            QCommand.UVList(uvs_forward, out face_def.uv1, material_forward);

            /* Bottom face uses material-space orientation along the reverse direction */
            double[] uvs_backward = qent.ExtractUVs(rawdata, ref pos5, HAS_BACKWARD_UVS);
            QCommand.UVList(uvs_backward, out face_def.uv2, material_backward);

            return face_def;
        }

        /// <summary>
        /// Text layout: entries 0 to 2 hold v1, 3 to 5 hold v2, 6 the length, and from 7 onward one
        /// code point per entry. The length is clamped to the entries actually present.
        /// char.ConvertFromUtf32 throws for surrogate or out-of-range values.
        /// </summary>
        private TextDefinition Th_BuildTextDefinition(byte[] rawdata, QEntity qent)
        {
            Vector3d v1 = qent.ExtractVector(rawdata, 0), v2 = qent.ExtractVector(rawdata, 3);
            int length = qent.ExtractInt(rawdata, 6);
            length = Math.Max(0, Math.Min(length, qent.num_entries - 7));
            var builder = new System.Text.StringBuilder(length + 6);
            for (int i = 0; i < length; i++)
            {
                builder.Append(char.ConvertFromUtf32(qent.ExtractInt(rawdata, 7 + i)));
            }
            TextDefinition.Style style;
            // Without a leader the style is NoLeader. With one, the point tip takes precedence
            // over the arrow tip, and no tip gives NoArrow.
            if ((qent.flags & TEXT_SHOW_LEADER) == 0)
                style = TextDefinition.Style.NoLeader;
            else if ((qent.flags & TEXT_POINT_TIP) != 0)
                style = TextDefinition.Style.Dot;
            else if ((qent.flags & TEXT_ARROW_TIP) != 0)
                style = TextDefinition.Style.Arrow;
            else
                style = TextDefinition.Style.NoArrow;
            return new TextDefinition {
                entity_id = qent.id,
                v1 = v1, v2 = v2,
                text = builder.ToString(),
                style = style,
                has_sound = (qent.flags & TEXT_NOTE_SOUND) != 0,
            };
        }

        /// <summary>
        /// Index -1 maps to slot 0. Example: index 2 reads slot 3. Out-of-range indices or empty
        /// slots return slot 0 without counting a use; any other lookup increments usage_count.
        /// </summary>
        private SourceMaterial Th_GetMaterialFromIndex(int index)
        {
            if (index + 1 < 0 || index + 1 >= srcmaterials.Length || srcmaterials[index + 1] == null)
                return srcmaterials[0];   /* default material */
            SourceMaterial material = srcmaterials[index + 1];
            material.usage_count++;
            return material;
        }

        /// <summary>
        /// Builds a loop from signed edge references. A non-negative entry uses the edge's pos1 as
        /// the vertex; a negative entry is negated and uses pos2, so edge id 0 can only be
        /// referenced forward. Flag and normal arrays are allocated only when some edge needs them.
        /// A missing edge id throws KeyNotFoundException from the dictionary.
        /// </summary>
        private FaceDefinition.Loop Th_ExtractLoop(/*uint*/int[] edges)
        {
            /* Finds the SourceEdges referenced in 'edges' and build a FaceDefinition.Loop
             * with its vector of vertex positions and various properties
             */
            if (edges.Length < 2)
                throw new KeyNotFoundException("bogus loop");

            var vertices = new Vector3d[edges.Length];
            byte[] source_edge_flags = null;
            UnityEngine.Vector3[] normals = null;

            for (int i = edges.Length - 1; i >= 0; --i)
            {
                int position = edges[i];
                Vector3d vec;
                SourceEdge euse;

                if (position >= 0)
                {
                    euse = source_edges[position];
                    vec = euse.pos1;
                }
                else
                {
                    position = -position;
                    euse = source_edges[position];
                    vec = euse.pos2;
                }
                vertices[i] = vec;

                // Hidden and soft edges both get the soft flag. This is a plain assignment, which
                // is fine because slot i is first written here.
                if (euse.hidden | euse.soft)
                {
                    if (source_edge_flags == null)
                        /* source_edge_flags[i] may not be 0 for any i if smooth
                         * as SmoothLoopIterator assumes source_edge_flags[i] == 0 when not smooth
                         */
                        source_edge_flags = new byte[edges.Length];
                    source_edge_flags[i] = EDGE_FLAG_IS_SOFT;
                }
                if (euse.smooth)
                {
                    if (source_edge_flags == null)
                        source_edge_flags = new byte[edges.Length];
                    source_edge_flags[i] |= EDGE_FLAG_HAS_NORMAL;

                    if (normals == null)
                        normals = new UnityEngine.Vector3[edges.Length];

                    /* We're going *backwards* in the list of vertices, so negative
                     * values in 'edges' have their normals found at 'normal1'
                     * (positive values *forwards*: uses 'normal2')
                     */
                    int index = i;
                    // A forward edge puts normal1 at vertex i and normal2 at the next vertex,
                    // wrapping to 0; a reversed edge swaps them. Example: in a 4-vertex loop,
                    // entry 3 = -7 puts edge 7's normal2 at vertex 3 and its normal1 at vertex 0.
                    int next_index = i;
                    if (edges[i] >= 0)
                        next_index = next_index + 1 == normals.Length ? 0 : next_index + 1;
                    else
                        index = index + 1 == normals.Length ? 0 : index + 1;
                    normals[index] = euse.normal1;
                    normals[next_index] = euse.normal2;
                }
                if (euse.curve)
                {
                    if (source_edge_flags == null)
                        source_edge_flags = new byte[edges.Length];
                    source_edge_flags[i] |= EDGE_FLAG_CURVE;
                }

                /* Now remember whether this SourceEdge is
                 * actually visible for the EdgeDefinition list.
                 */
                euse.used_in_face = true;
                // SourceEdge is a struct, so the modified copy must be stored back for
                // used_in_face to stick.
                source_edges[position] = euse;
            }

            return new FaceDefinition.Loop(vertices, source_edge_flags, normals);
        }

        /// <summary>
        /// Handles BVH updates one at a time under the BVH write lock. DONE reports completion to
        /// the splash screen and resets the group counter. FINISH ends the thread. REMOVE drops
        /// objects, and any other operation is an add handled in batches. Shutdown is checked
        /// before each dequeue.
        /// </summary>
        private void Th_UpdateBVHTree()
        {
            List<UpdateBVHTree> pending_adds = new List<UpdateBVHTree>();
            var rand = new System.Random();

            num_groups_processed = 0;
            var rwlock = geometry._bvhtree_rwlock;

            for (;;)
            {
                if (shutdown)
                    return;

                UpdateBVHTree update = queue_bvhtree.BlockDequeue();
                rwlock.EnterWriteLock();
                try
                {
                    switch (update.operation)
                    {
                        case UPDATEBVH_DONE:
                            splash_screen.Th_BVHTreeComplete();
                            num_groups_processed = 0;
                            break;
                        case UPDATEBVH_FINISH:
                            return;
                        case UPDATEBVH_REMOVE:
                        {
                            /* We're going to remove objects.  Nothing else is going
                            * to run in this thread, so we can do the removes in any order
                            * we want.  Let's use a pseudo-random order starting at a
                            * random item.
                            */
                            AbstractGeometry[] rendered_geoms = update.rendered_geoms;
                            // Swap-removes entries, jumping to index times 2 plus 1 and wrapping
                            // by repeated subtraction. Example: 4 items starting at 1 remove
                            // indices 1, 0, 1 and 0 of the shrinking array, which are the original
                            // items 1, 0, 3 and 2.
                            int count = rendered_geoms.Length;
                            int next_item = rand.Next(count);

                            while (count > 0)
                            {
                                while (next_item >= count)
                                    next_item -= count;

                                AbstractGeometry geom = rendered_geoms[next_item];
                                if (geom != null)
                                    bvh_tree.RemoveObject(geom);
                                rendered_geoms[next_item] = rendered_geoms[--count];
                                next_item = next_item * 2 + 1;
                            }
                        }
                        break;
                        default:
                            /* Try to batch several adds together, although this isn't
                            * necessary to get the expected benefits
                            */
                            pending_adds.Add(update);
                            // The add helper runs with the write lock held and leaves it held when
                            // it returns.
                            _Th_AddBVHTree(pending_adds, rand);
                            break;
                    }
                }
                finally { rwlock.ExitWriteLock(); }
            }
        }

        /// <summary>
        /// Pulls every add waiting at the head of the queue into pending_adds, then processes one
        /// at random, swap-removing it, and repeats. Each add inserts rendered_geoms from index
        /// operation to the end. pending_adds is the caller's list, so adds still pending when
        /// shutdown breaks the loop stay in it.
        /// </summary>
        private void _Th_AddBVHTree(List<UpdateBVHTree> pending_adds, System.Random rand)
        {
            /* Batch more adds, and add them in a random order to avoid the
             * worst-case behavior that occurs when the BVH tree insertions are
             * ordered by proximity.
             */
            var objects_adder = new BVH.BVH.ObjectsAdder(bvh_tree);
            var rwlock = geometry._bvhtree_rwlock;
            do
            {
                UpdateBVHTree update;
                int next_item;

                /* Grab as many Add commands as possible.  Stop on remove or other
                 * commands.
                 */
                while (queue_bvhtree.TryPeek(out update) && update.operation >= 0)
                    pending_adds.Add(queue_bvhtree.BlockDequeue());

                /* Remove a random item from the queue and process it */
                next_item = rand.Next(pending_adds.Count);
                update = pending_adds[next_item];
                pending_adds[next_item] = pending_adds[pending_adds.Count - 1];
                pending_adds.RemoveAt(pending_adds.Count - 1);

                Debug.Assert(update.operation >= 0);
                AbstractGeometry[] rendered_geoms = update.rendered_geoms;
                // Example: an array of 10 geometries with operation 3 adds the 7 objects at
                // indices 3 to 9.
                int adds_count = rendered_geoms.Length - update.operation;
                objects_adder.AddObjects(adds_count,
                    (i) => rendered_geoms[update.operation + i]   /* GET(index = i) */);
                // Reports the groups added so far against the groups built this cycle.
                splash_screen.Th_SetBVHTreeEstimate(++num_groups_processed, num_groups);
                if (pending_adds.Count == 0 || shutdown)
                    break;

                /* If there's still work to do, be nice by unlocking and relocking the mutex
                 * (because it needs to be there for the bvhtree updates)
                 */
                rwlock.ExitWriteLock();
                // Releasing and retaking the lock between adds lets readers of the BVH tree in
                // during long batches.
                rwlock.EnterWriteLock();
            } while (true);
        }

        /// <summary>
        /// The counters add up over this object's whole life and are never reset.
        /// </summary>
        public void EmitModelStats()
        {
            StatEvent.PingCounter("geometry faces", stat_fgeoms);
            StatEvent.PingCounter("geometry edges", stat_egeoms);
            StatEvent.PingCounter("geometry groups", stat_ggeoms);
            StatEvent.PingCounter("model groups", stat_gdefs);
            StatEvent.PingCounter("model faces", stat_fdefs);
            StatEvent.PingCounter("model edges", stat_edefs);
            StatEvent.PingCounter("model group bytes", stat_gdefbytes);
        }

        /// <summary>
        /// Incremented on the request worker as definitions and geometries are built.
        /// </summary>
        private long stat_fgeoms, stat_egeoms, stat_ggeoms, stat_gdefs, stat_fdefs, stat_edefs, stat_gdefbytes;

        /// <summary>
        /// A non-negative operation is the start index of the geometries to add; negative values
        /// are the UPDATEBVH codes.
        /// </summary>
        struct UpdateBVHTree
        {
            public int operation;
            public AbstractGeometry[] rendered_geoms;
        }

        /// <summary>
        /// old_size is the old definition count, removes holds the removed old positions in
        /// ascending order, and new_version is the version the reused geometry must match.
        /// </summary>
        struct UpdateCDef
        {
            public int old_size;
            public object new_version;
            public List<int> removes;
        }

        /// <summary>
        /// Decoded edge data. used_in_face and hidden decide whether the edge is also drawn on its
        /// own.
        /// </summary>
        struct SourceEdge
        {
            public Vector3d pos1;
            public Vector3d pos2;
            public bool hidden; public bool used_in_face; public bool soft; public bool smooth; public bool curve;
            public UnityEngine.Vector3 normal1, normal2;
        }

        /// <summary>
        /// A holder's instances with their geometries, and the smallest squared distance among
        /// them. The entry is replaced by null when the holder is excluded.
        /// </summary>
        class RReorientCDef
        {
            internal Dictionary<GroupDefinition, GroupGeometry> gdef2ggeom;
            internal float distance_sqr;
        }

    };
}

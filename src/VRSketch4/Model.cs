using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;
using VRSketchCloud;

namespace VRSketch4
{
    /*****************************************************************
     ******           Model class            *************************
     *****************************************************************/

    public class Model : MonoBehaviour
    {
        /// <summary>
        /// Prefab cloned once per layer in SetupEmptyModel; each clone is parented under this
        /// transform.
        /// </summary>
        public LargeSketch largeSketchPrefab;

        /*************************************************************
         **** attributes
         *************************************************************/

        const float MAX_XZ_IN_WAREHOUSE = 3f;
        /// <summary>
        /// Limits on the model's world bounds while in the warehouse;
        /// WarehouseDisappearsIfHighlyOutOfBounds leaves the warehouse once any side crosses them.
        /// </summary>
        const float MAX_Y_IN_WAREHOUSE = 3f;
        /// <summary>
        /// Lowest allowed bound. Divided by 500 it also gives the -0.003 height threshold used by
        /// WarehouseShouldBeVisible and ChangeHoleInGround.
        /// </summary>
        const float MIN_Y_IN_WAREHOUSE = -1.5f;

        /// <summary>
        /// Indices into allowed_actions; _AA_COUNT sizes that array, so every index must stay below
        /// it.
        /// </summary>
        public const int AA_TELEPORTING = 0;
        public const int AA_MOVE_ROTATE = 1;
        public const int AA_EDITING = 2;
        public const int AA_HIDE_REST_OF_MODEL = 6;
        public const int AA_HIDE_EDGES = 7;
        public const int AA_SAVING = 11;
        public const int _AA_COUNT = 12;
        public enum ACTION { PICK = AA_EDITING, EXPORT = 4 };    // allowed_actions[] slots: picking a tool is editing

        /// <summary>
        /// Null until the first SetupEmptyModel; several methods test it before use.
        /// </summary>
        public Geometry geometry { get; private set; }
        public Materials materials { get; private set; }
        public GameObject referentialObject { get; private set; }
        public bool tutorial { get; private set; }

        /// <summary>
        /// Six directions filled by SetAxesTransform: the three mapped unit axes, then the cross
        /// products of pairs. Null before the first call.
        /// </summary>
        public Vector3d[] axes { get; private set; }

        public Transform sun_light_transform { get; private set; }
        /// <summary>
        /// Cached id of the global shader vector written by SetLocalLightDirectionProperty.
        /// </summary>
        static readonly int locallightdirection_id = Shader.PropertyToID("NoShadow_LocalLightDirection");

        /// <summary>
        /// Double-precision edit transform. SetEditTransform keeps it, its float copy and the
        /// copy's inverse in step.
        /// </summary>
        public Matrix4x4d edit_transform { get; private set; }
        public Matrix4x4 edit_transform_f { get; private set; }
        public Matrix4x4 edit_transform_f_inv { get; private set; }

        /// <summary>
        /// Set by SetUndoHistory; undone_operations is clamped to the range 0 to this array's
        /// length.
        /// </summary>
        public string[] undo_history { get; private set; }
        public int undone_operations { get; private set; }

        /// <summary>
        /// Starts at 0.0350 in Start and is replaced by the snap_scale config value.
        /// </summary>
        public double snap_scale { get; private set; }
        /// <summary>
        /// Set to 1 in Start; nothing else in this class changes it.
        /// </summary>
        public int edgeStyle { get; private set; }

        /// <summary>
        /// Allocated with _AA_COUNT entries in Start; the allowed_actions config overwrites every
        /// entry.
        /// </summary>
        public bool[] allowed_actions { get; private set; }
        public bool can_paste { get; set; }

        public bool frameAroundGroups { get; set; }
        /// <summary>
        /// Taken from SetConfig's allowSingleTool argument, which is null when not given.
        /// </summary>
        public O_Pointer tutorialTool { get; set; }
        /// <summary>
        /// Reset to null by SetupEmptyModel.
        /// </summary>
        public string filename { get; set; }

        /// <summary>
        /// Named viewpoint holding a flat location array and hidden layer indices, the same shapes
        /// that TeleportCommand accepts.
        /// </summary>
        public class Scene
        {
            public string name;
            public double[] v_location;
            public int[] hidden_layers;
        }

        /// <summary>
        /// Replaced with an empty list by SetupEmptyModel.
        /// </summary>
        public List<Scene> all_scenes { get; private set; }

        /// <summary>
        /// TeleportCommand flips visible to match a hidden-layer list; default_visible is not
        /// touched in this class.
        /// </summary>
        public class Layer
        {
            public string name;
            public bool visible;
            public bool default_visible;
        }

        /// <summary>
        /// Reset by SetupEmptyModel to one visible layer. Hidden-layer indices refer to positions
        /// in this array.
        /// </summary>
        public Layer[] all_layers { get; set; }
        public bool cloud_layers { get; set; }

        public class ExternalComponent
        {
            public int id;
            public string name;
            public Bounds bounds;
            public Vector3d insertion_point;
        }

        /// <summary>
        /// Replaced with an empty list by SetupEmptyModel.
        /// </summary>
        public List<ExternalComponent> all_external_components { get; private set; }

        public enum LengthFormat { Decimal, Architectural, Engineering, Fractional }
        /// <summary>
        /// Set by casting a config number to the enum: 0 Decimal, 1 Architectural, 2 Engineering, 3
        /// Fractional. Other numbers give an unnamed enum value.
        /// </summary>
        public LengthFormat length_format { get; private set; }

        public class FogInfo
        {
            public Color color;
            public float start_distance;
            public float stop_distance;
            public float density;
        }

        /// <summary>
        /// Built only when the network fog type is 3. Any other type sets it to null, and missing
        /// fog data leaves it unchanged.
        /// </summary>
        public FogInfo linear_fog_info { get; private set; }

        /// <summary>
        /// Awake runs before Start, so the sun's initial rotation is saved before Start pushes it
        /// into the sun settings and the shader. SetCurrentFixedSunDirection(null) later falls back
        /// to this saved rotation.
        /// </summary>
        void Awake()
        {
            sun_light_transform = SceneLoader.FindObjectByName("Static Lighting/Directional Light").transform;
            initial_fixed_sun_rotation = sun_light_transform.rotation;
            current_fixed_sun_rotation = initial_fixed_sun_rotation;
        }

        void Start()
        {
            materials = SceneLoader.Get<Materials>();

            referentialObject = SceneLoader.FindObjectByName("Model/Referential");

            snap_scale = 0.0350;

            // Every slot starts false until a config sets it.
            allowed_actions = new bool[_AA_COUNT];

            referentialObject.SetActive(false);
            edgeStyle = 1;

            // Seeds the sun settings and the shader light direction with the rotation saved in
            // Awake.
            Dialog.SettingsRendering.SetupSunDirection(current_fixed_sun_rotation);
            SetLocalLightDirectionProperty(current_fixed_sun_rotation);

            SetShadowProjectionMode();
            ChangeHoleInGround();
        }

        /// <summary>
        /// Decides between warehouse and outside from the model transform. With toplevel_scale 0.5
        /// and localScale.y 2, the ratio is 4, which is above 3, so the answer is false. When the
        /// model is nearly upright (up.y above 0.9), only its origin height is tested against
        /// y_min, which defaults to -0.003. Otherwise the lowest point of the world bounds is
        /// tested against -0.003, and y_min is ignored.
        /// </summary>
        bool WarehouseShouldBeVisible(float? y_min = null)
        {
            float scale = transform.localScale.y / toplevel_scale;
            if (scale > 3f)
                return false;

            if (transform.up.y > 0.9f)
                return transform.position.y > (y_min ?? (MIN_Y_IN_WAREHOUSE / 500f));

            return GetWorldBoundsIncludingY0().min.y > (MIN_Y_IN_WAREHOUSE / 500f);
        }

        /// <summary>
        /// Acts only in the warehouse. It leaves with a half-second fade when any bound crosses a
        /// limit, for example max.x 3.2 above 3 or min.y -1.6 below -1.5. Bounds fully inside
        /// return without doing anything.
        /// </summary>
        public void WarehouseDisappearsIfHighlyOutOfBounds()
        {
            var tc = TableauChanger.currentTableau;
            if (tc == TableauChanger.Tableau.Warehouse)
            {
                var bounds = GetWorldBoundsIncludingY0();
                var min = bounds.min;
                var max = bounds.max;
                if (!(min.x < -MAX_XZ_IN_WAREHOUSE || max.x > MAX_XZ_IN_WAREHOUSE ||
                      min.y < MIN_Y_IN_WAREHOUSE || max.y > MAX_Y_IN_WAREHOUSE ||
                      min.z < -MAX_XZ_IN_WAREHOUSE || max.z > MAX_XZ_IN_WAREHOUSE))
                    return;

                var t = new TeleportingOutOfWarehouse { fadeout_time = 0.5f };
                t.Start();
            }
        }

        /// <summary>
        /// Leaves the warehouse with the default 0.12 s fade, whatever the bounds; outside the
        /// warehouse it does nothing.
        /// </summary>
        public void TeleportOutOfWarehouseNow()
        {
            var tc = TableauChanger.currentTableau;
            if (tc == TableauChanger.Tableau.Warehouse)
            {
                var t = new TeleportingOutOfWarehouse();
                t.Start();
            }
        }

        /// <summary>
        /// Without a target rotation, the switch is refused when the tableau would not change. In
        /// the warehouse that is when the model should still be visible there; outside it is when
        /// appears is false or the model should not be visible. allow_in_ground lowers the upright
        /// threshold from -0.003 to -1.5, so a model sunk into the floor still counts as visible. A
        /// refused call only refreshes the tools and returns false; otherwise a teleport is queued
        /// and true is returned.
        /// </summary>
        public bool WarehouseAppearsOrDisappears(Quaternion? target_model_rotation = null,
                                                 Vector3? fix_point = null, bool appears = true,
                                                 bool allow_in_ground = false)
        {
            bool success = true;
            if (!target_model_rotation.HasValue)
            {
                // A tableau other than these two keeps success true, so it always teleports.
                switch (TableauChanger.currentTableau)
                {
                    case TableauChanger.Tableau.Warehouse:
                        float? y_min = allow_in_ground ? (float?)MIN_Y_IN_WAREHOUSE : null;
                        if (WarehouseShouldBeVisible(y_min))
                            success = false;
                        break;

                    case TableauChanger.Tableau.Outside:
                        if (!appears || !WarehouseShouldBeVisible())
                            success = false;
                        break;
                }
            }
            if (!success)
            {
                ToolBase.ChangedTopLevelScalePositionRotation(false, false);
                return false;
            }
            else
            {
                var t = new TeleportingWarehouseAppearsOrDisappears
                {
                    target_model_rotation = target_model_rotation,
                    fix_point = fix_point
                };
                t.Start();
                return true;
            }
        }

        /// <summary>
        /// Clears local position, scale and rotation so the child takes its parent's frame exactly.
        /// </summary>
        public static void SetNoTransform(Transform transform)
        {
            transform.localPosition = Vector3.zero;
            transform.localScale = Vector3.one;
            transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// A null parent means this model's transform. SetParent keeps the world position by
        /// default, so the local reset afterwards is what lines the new object up with its parent.
        /// </summary>
        public GameObject NewGameObjStructure(string name, Transform parent=null)
        {
            var g = new GameObject(name);
            if (parent == null)
                parent = transform;
            g.transform.SetParent(parent);
            SetNoTransform(g.transform);
            return g;
        }

        /// <summary>
        /// Adds each LargeSketch's local bounds, carried to world space by its localToWorld matrix,
        /// and skips sketches that report no bounds. The result is widened to include y = 0. With
        /// no geometry or no bounds, the builder stays at its default and GetBoundsIncludingY
        /// decides the result.
        /// </summary>
        public Bounds GetWorldBoundsIncludingY0()
        {
            BoundsBuilder builder = default;
            if (geometry != null)
            {
                foreach (LargeSketch bkgnd in geometry.large_sketches)
                {
                    Bounds bounds;
                    if (!bkgnd.TryGetLocalBounds(out bounds))
                        continue;
                    Matrix4x4 mat = bkgnd.transform.localToWorldMatrix;
                    builder.Add(new NotAlignedBounds(bounds, mat));
                }
            }
            return builder.GetBoundsIncludingY(0f);
        }

        /// <summary>
        /// An inverted box on any axis is replaced by a 1 x 0.5 x 1 box centred at x and z = 0,
        /// starting at y = 0. Then any axis thinner than 0.1 is widened to exactly 0.1 around its
        /// middle; for example, y from 2.00 to 2.04 becomes 1.97 to 2.07.
        /// </summary>
        static void MakeBoundingBoxValid(ref Vector3d min, ref Vector3d max)
        {
            if (max.x < min.x || max.y < min.y || max.z < min.z)
            {
                min = new Vector3d(-0.5, 0, -0.5);
                max = new Vector3d(+0.5, 0.5, 0.5);
            }

            double vol_x = max.x - min.x;
            if (vol_x < 0.1)
            {
                double middle = (min.x + max.x) * 0.5;
                min.x = middle - 0.05;
                max.x = middle + 0.05;
            }
            double vol_y = max.y - min.y;
            if (vol_y < 0.1)
            {
                double middle = (min.y + max.y) * 0.5;
                min.y = middle - 0.05;
                max.y = middle + 0.05;
            }
            double vol_z = max.z - min.z;
            if (vol_z < 0.1)
            {
                double middle = (min.z + max.z) * 0.5;
                min.z = middle - 0.05;
                max.z = middle + 0.05;
            }
        }

        /// <summary>
        /// Resets the per-model state, creates fresh LargeSketch children sized by the given
        /// bounds, then queues a teleport that removes the old children and rescales the model.
        /// min_max needs at least two entries. Entries 0 and 1 are adjusted in place by
        /// MakeBoundingBoxValid, so the caller's array changes.
        /// </summary>
        public void SetupEmptyModel(Vector3d[] min_max, bool tutorial=false)
        {
            if (frameAroundGroups)
            {
                frameAroundGroups = false;
                SceneLoader.Get<StaticGroupFrames>().UpdateGroupFrames();
            }
            SceneLoader.Get<ToolSelectionUI>().StartupDeactivate();

            // The old background worker is shut down before geometry is replaced below.
            if (geometry != null)
                geometry.bkgnd_thread.RShutdown();
            MakeBoundingBoxValid(ref min_max[0], ref min_max[1]);
            this.tutorial = tutorial;
            // The old children are collected before the new ones exist, so the teleport destroys
            // only them. For the first model there is nothing to remove, so there is no fade.
            var t = new TeleportingRemoveLargeSketch() { min_max = min_max };
            if (geometry == null)
                t.fadeout_time = 0f;
            else
                t.remove = GetLargeSketchGameObjects();

            filename = null;

            SceneLoader.Get<Materials>().ClearMaterials();
            CloudNote.ClearAllNotes();

            all_scenes = new List<Scene>();
            all_layers = new[] { new Layer { name = "Layer0", visible = true } };
            all_external_components = new List<ExternalComponent>();

            Dialog.SettingsComponents.ClearComponentExtras();
            Dialog.SettingsRendering.ClearShadowTime();
            SceneLoader.Get<TextNotes>().ClearTextNotes();

            can_paste = false;
            cloud_layers = false;

            Vector3d origin;
            Vector3 post_adjust;
            // Sets toplevel_scale, which the layer count below depends on. origin and post_adjust
            // are discarded here and computed again by SetOriginalScale.
            ComputeTopLevelScale(min_max[0], min_max[1],
                out origin, out post_adjust);

            // One LargeSketch per power of two that the model is scaled down. toplevel_scale 1/8
            // gives 0.9 + 3 = 3.9, which becomes 3. Scale 1 gives 0 and is raised to 1. The count
            // is capped at 50.
            int layers = (int)(0.9f - Mathf.Log(toplevel_scale, 2f));
            if (layers < 1)
                layers = 1;
            if (layers > 50)
                layers = 50;

            var large_sketches = new LargeSketch[layers];
            for (int i = 0; i < layers; i++)
                large_sketches[i] = Instantiate(largeSketchPrefab, transform);

            geometry = new Geometry(this, large_sketches);

            SceneLoader.Get<CreateBase>().StartLoadingModel(GetLargeSketchGameObjects());
            // Started last, so ChangeLocation, which runs later in a coroutine, sees the new
            // geometry and the corrected bounds.
            t.Start();
        }

        /// <summary>
        /// Snapshot of the current children. It must be taken before geometry is replaced if it is
        /// to refer to the old ones.
        /// </summary>
        GameObject[] GetLargeSketchGameObjects()
        {
            var r = new GameObject[geometry.large_sketches.Length];
            for (int i = 0; i < r.Length; i++)
                r[i] = geometry.large_sketches[i].gameObject;
            return r;
        }

        /// <summary>
        /// Each axis size is divided by 1.6, y gets triple weight, and the largest result wins. A
        /// 16 x 2 x 8 box gives 10, 3.75 and 5, so scale_meter is 10, toplevel_scale is 0.1, and
        /// post_adjust.y = 1 - 0.6 x 0.375 = 0.775.
        /// </summary>
        void ComputeTopLevelScale(Vector3d min, Vector3d max,
            out Vector3d origin, out Vector3 post_adjust)
        {
            // min.x greater than max.x marks an empty box. Both corners collapse to zero, and the
            // size below is raised to 0.01.
            if (min.x > max.x)  // empty model case
            {
                min = max = Vector3d.zero;
            }
            origin = (min + max) / 2.0;

            // Each size is at least 0.01, so scale_meter is never zero and the division at the end
            // is defined.
            Vector3 size = Vector3.Max(Vector3.one * 0.01f, (Vector3)(max - min));
            float scale_x_meter = size.x / 1.6f;
            float scale_y_meter = size.y / 1.6f * 3f;
            float scale_z_meter = size.z / 1.6f;
            float scale_meter = Mathf.Max(scale_x_meter, scale_y_meter, scale_z_meter);

            // Small models keep scale 1 and get no vertical shift. A 1.6 x 0.5 x 1.6 box gives 1,
            // 0.9375 and 1, which is below the cutoff.
            if (scale_meter < 1.3124999f)
            {
                scale_meter = 1f;
                post_adjust = Vector3.zero;
            }
            else
            {
                float y = scale_y_meter / scale_meter;
                post_adjust = new Vector3(0, 1 - 0.6f * y, 0);
            }

            toplevel_scale = 1f / scale_meter;
        }

        /// <summary>
        /// Places the model so the floor-level centre of its box maps to the world origin, scaled
        /// by toplevel_scale and raised by post_adjust. It then reports the origin and size to
        /// CreateBase.
        /// </summary>
        void SetOriginalScale(Vector3d min, Vector3d max)
        {
            MakeBoundingBoxValid(ref min, ref max);

            Vector3d origin;
            Vector3 post_adjust;
            ComputeTopLevelScale(min, max,
                out origin, out post_adjust);

            // Small tutorial models, with a diagonal under 5, get a fixed 4 x 3 footprint at scale
            // 1 instead.
            if (tutorial && Vector3d.Distance(min, max) < 5.0)
            {
                toplevel_scale = 1f;
                origin = Vector3d.zero;
                min = new Vector3d(-2.0, 0, -1.5);
                max = new Vector3d(2.0, 0, 1.5);
                post_adjust = Vector3.zero;
            }

            // The origin moves to the bottom of the box, so that bottom ends up at world height
            // post_adjust.y.
            origin.y = min.y;
            transform.localScale = Vector3.one * toplevel_scale;
            transform.position = Vector3.zero;
            // Rotation is cleared first, so TransformVector applies only the new scale when the
            // origin offset is computed.
            transform.rotation = Quaternion.identity;
            toplevel_position = -transform.TransformVector((Vector3)origin) + post_adjust;
            transform.position = toplevel_position;

            SceneLoader.Get<CreateBase>().GotOriginalScale((Vector3)origin, (Vector3)(max - min));
        }

        /*************************************************************
         **** SetConfig()
         *************************************************************/

        public void SetConfig(string setting, double[] values,
            O_Pointer allowSingleTool=null, bool from_cloud=false)
        {
            // A known setting returns from its case. Any other name falls through to a warning
            // that lists the values.
            switch (setting)
            {
                case "allowed_actions":
                    // Missing or non-positive values disable a slot; values {1, 0, 1} enable slots
                    // 0 and 2 only.
                    for (int i = 0; i < allowed_actions.Length; i++)
                        allowed_actions[i] = values.Length > i && values[i] > 0;
                    // Cloud sessions keep teleporting, moving and editing enabled, whatever the
                    // values say.
                    if (from_cloud)
                    {
                        allowed_actions[AA_TELEPORTING] = true;
                        allowed_actions[AA_MOVE_ROTATE] = true;
                        allowed_actions[AA_EDITING] = true;
                    }
                    tutorialTool = allowSingleTool;
                    SceneLoader.Get<ToolSelectionUI>().UpdateAllowedActions();
                    Dialog.SettingsRendering.UpdateOptions();
                    return;

                case "snap_scale":
                    // These cases read values[0], so the array needs at least one element.
                    snap_scale = values[0];
                    ToolBase.ChangedTopLevelScalePositionRotation(false, false);
                    return;

                case "length_format":
                    length_format = (LengthFormat)(int)values[0];
                    ToolBase.ChangedTopLevelScalePositionRotation(false, false);
                    return;
            }

            string v = "";
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0)
                    v += ", ";
                v += values[i];
            }
            Debug.LogWarning("Unknown setting '" + setting + "' would be set to " + v);
        }

        /*************************************************************
         **** SetTransforms()
         *************************************************************/

        public void SetAxesTransform(Matrix4x4d axes_transform)
        {
            // Stores the transform together with its inverse, so the referential conversions below
            // work in both directions.
            this.axes_transform = axes_transform;

            inv_axes_transform = Matrix4x4d.Inverse(axes_transform);

            // The cross products give each pair's normal. For a right-handed transform without
            // skew, axes[3] points the same way as axes[0].
            axes = new Vector3d[6];
            axes[0] = ReferentialToVector(new Vector3d(1, 0, 0));
            axes[1] = ReferentialToVector(new Vector3d(0, 1, 0));
            axes[2] = ReferentialToVector(new Vector3d(0, 0, 1));
            axes[3] = Vector3d.Cross(axes[1], axes[2]);  /* yz */
            axes[4] = Vector3d.Cross(axes[2], axes[0]);  /* zx */
            axes[5] = Vector3d.Cross(axes[0], axes[1]);  /* xy */

            referentialObject.transform.localPosition = axes_transform.ExtractPosition();
            for (int i = 0; i < 3; i++)
            {
                Transform t = referentialObject.transform.GetChild(i);
                // Children 0, 1 and 2 point along axes[0], axes[2] and axes[1] respectively: i = 1
                // tests axis 2, and i = 2 tests axis 1.
                int testaxis = i == 0 ? 0 : 3 - i;
                Vector3 testdir = (Vector3)axes[testaxis];
                // LookRotation needs a non-zero direction, so a degenerate axis is replaced by the
                // unit axis of the same index.
                if (testdir.sqrMagnitude < 1e-15f)
                    testdir[testaxis] = 1f;
                t.localRotation = Quaternion.LookRotation(testdir);
            }
        }

        /// <summary>
        /// Set only by SetAxesTransform; the conversion methods assume it has been called.
        /// </summary>
        Matrix4x4d axes_transform, inv_axes_transform;

        /// <summary>
        /// The first holds the rotation saved in Awake. The second is the one used in the
        /// warehouse, and SetCurrentFixedSunDirection(null) copies the first into it.
        /// </summary>
        Quaternion initial_fixed_sun_rotation;
        Quaternion current_fixed_sun_rotation;

        /*************************************************************
         ****                   Undo history
         *************************************************************/

        public void SetUndoHistory(string[] history, int undone_ops)
        {
            // Empty names are replaced in place, so the caller's array changes too.
            for (int i = 0; i < history.Length; i++)
                if (history[i] == "")
                    history[i] = "Non-VR operation";
            undo_history = history;
            // For example, 7 undone operations with 5 entries becomes 5, and -1 becomes 0.
            if (undone_ops < 0)
                undone_ops = 0;
            if (undone_ops > history.Length)
                undone_ops = history.Length;
            undone_operations = undone_ops;
        }

        /// <summary>
        /// Hands the update to the background worker, so geometry from SetupEmptyModel must exist.
        /// The hide-rest-of-model option selects Hidden instead of Alternate visibility.
        /// </summary>
        public void StartUpdate(int[] id_list, double[] path_group_id, SourceMaterial[] materials)
        {
            LargeSketch.Visibility visibility = LargeSketch.Visibility.Alternate;
            if (Dialog.SettingsRendering.GetOptionHideRestOfModel())
                visibility = LargeSketch.Visibility.Hidden;
            geometry.bkgnd_thread.RStartUpdate(id_list, path_group_id, visibility,
                materials);
        }

        /// <summary>
        /// Maps referential coordinates to model coordinates through axes_transform. Points get the
        /// translation; vectors do not.
        /// </summary>
        public Vector3d ReferentialToPosition(Vector3d refpos)
        {
            return axes_transform.MultiplyPoint(refpos);
        }

        public Vector3d ReferentialToVector(Vector3d refvec)
        {
            return axes_transform.MultiplyVector(refvec);
        }

        public Matrix4x4d GetAxesTransform()
        {
            return axes_transform;
        }

        /// <summary>
        /// Reverse of the two mappings above, through the stored inverse.
        /// </summary>
        public Vector3d PositionToReferential(Vector3d pos)
        {
            return inv_axes_transform.MultiplyPoint(pos);
        }

        public Vector3d VectorToReferential(Vector3d vec)
        {
            return inv_axes_transform.MultiplyVector(vec);
        }

        /*************************************************************
         **** SetEditTransform()
         *************************************************************/

        public void SetEditTransform(Matrix4x4d mat)
        {
            // The inverse is computed from the float copy, not from the double matrix.
            edit_transform = mat;
            edit_transform_f = (Matrix4x4)mat;
            edit_transform_f_inv = edit_transform_f.inverse;
        }

        /// <summary>
        /// shadow_info starts with a direction vector, and the sun is aimed opposite to it. The
        /// shadow time is applied only when the array has more than 4 entries and entry 3 is 0.
        /// </summary>
        public void SetShadowAndFogInfoFromNetwork(double[] shadow_info, double[] fog_info)
        {
            var shadow_direction = (Vector3)QCommand.Vec3d(shadow_info);
            Dialog.SettingsRendering.SetupSunDirection(Quaternion.LookRotation(-shadow_direction));

            bool has_shadow = shadow_info.Length > 4 && shadow_info[3] == 0;
            if (has_shadow)
                Dialog.SettingsRendering.SetupShadowTime(shadow_info[4]);

            bool has_fog = fog_info != null && fog_info.Length >= 1;
            if (has_fog)
            {
                // Fog type 3 carries a colour and start and stop distances scaled by
                // QCommand.INCH; density keeps its default 0.
                if (fog_info[0] == 3)
                    linear_fog_info = new FogInfo
                    {
                        color = QCommand.ColRGB((uint)fog_info[1]),
                        start_distance = (float)(fog_info[2] * QCommand.INCH),
                        stop_distance = (float)(fog_info[3] * QCommand.INCH)
                    };
                else
                    linear_fog_info = null;
            }

            // SetShadowInfo is called directly only when neither a shadow time nor fog data
            // arrived.
            if (has_shadow || has_fog)
                Dialog.SettingsRendering.UpdateOptions();
            else
                SetShadowInfo();
        }

        /// <summary>
        /// null restores the rotation saved in Awake. Outside the warehouse the new value is stored
        /// but not applied until SetShadowInfo runs in the warehouse.
        /// </summary>
        public void SetCurrentFixedSunDirection(Quaternion? sun_direction)
        {
            current_fixed_sun_rotation = sun_direction ?? initial_fixed_sun_rotation;
            if (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse)
                SetShadowInfo();
        }

        /// <summary>
        /// Picks the sun rotation by tableau. Outside with sun-turns-with-model on, the option
        /// direction is combined with the model rotation; outside otherwise, the option direction
        /// is used alone. The warehouse uses the fixed rotation, and any other tableau uses
        /// Euler(35, 285, 0).
        /// </summary>
        public void SetShadowInfo()
        {
            Quaternion new_rot;
            if (TableauChanger.currentTableau == TableauChanger.Tableau.Outside &&
                Dialog.SettingsRendering.GetOptionSunTurnsWithModel())
            {
                new_rot = transform.rotation * Dialog.SettingsRendering.GetOptionSunDirectionClampedToHorizon();
            }
            else switch (TableauChanger.currentTableau)
            {
                case TableauChanger.Tableau.Warehouse:
                    new_rot = current_fixed_sun_rotation;
                    break;
                case TableauChanger.Tableau.Outside:
                    new_rot = Dialog.SettingsRendering.GetOptionSunDirectionClampedToHorizon();
                    break;
                default:
                    new_rot = Quaternion.Euler(35f, 285f, 0);
                    break;
            }
            sun_light_transform.rotation = new_rot;

            // The shader receives the sun direction in the model's frame, with the model rotation
            // removed.
            SetLocalLightDirectionProperty(Quaternion.Inverse(transform.rotation) * new_rot);

            SceneLoader.Get<VSM_VRSketch>().RecomputeIncrementalIfFar();
        }

        /// <summary>
        /// Packs the light direction for the shader; a forward ray (0, 0, 1) gives (0, 0, -0.25,
        /// 0.75).
        /// </summary>
        static void SetLocalLightDirectionProperty(Quaternion rotation)
        {
            var ray_direction = rotation * Vector3.forward;
            Vector4 v = ray_direction * -0.25f;
            v.w = 0.75f;
            Shader.SetGlobalVector(locallightdirection_id, v);
        }

        /// <summary>
        /// The tableau and custom-warehouse flag are read when the delegate runs, not when this
        /// method is called.
        /// </summary>
        public static void SetShadowProjectionMode()
        {
            SceneLoader.OneShotEvent(delegate
            {
                QualitySettings.shadowProjection =
                    (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse &&
                     !CustomWarehouse.HasGotCustomWarehouse) ?
                    ShadowProjection.CloseFit : ShadowProjection.StableFit;
            });
        }

        /// <summary>
        /// Fog follows the model scale: a start of 10 at scale 0.5 becomes 5. Density is raised to
        /// the 6th power and divided by the scale, so 0.5 at scale 1 gives 0.015625.
        /// </summary>
        public void UpdateFogDistance()
        {
            var v = Dialog.SettingsRendering.GetOptionFog();
            if (v != null)
            {
                float s = transform.localScale.y;
                RenderSettings.fogStartDistance = v.start_distance * s;
                RenderSettings.fogEndDistance = v.stop_distance * s;
                RenderSettings.fogDensity = Mathf.Pow(v.density, 6f) / s;
            }
        }

        public void SetFogInfo()
        {
            var v = Dialog.SettingsRendering.GetOptionFog();
            if (v != null)
            {
                // Zero density selects linear fog, which uses the distances; any other density
                // selects exponential squared fog.
                if (v.density == 0)
                {
                    RenderSettings.fogMode = FogMode.Linear;
                }
                else
                {
                    RenderSettings.fogMode = FogMode.ExponentialSquared;
                }
                UpdateFogDistance();
                RenderSettings.fogColor = v.color;
                RenderSettings.fog = true;
                // The skybox gets a uniform colour matching the fog, and the else branch clears it
                // with null.
                SkyboxPicker.SetUniformColor(RenderSettings.fogColor);
            }
            else
            {
                RenderSettings.fog = false;
                SkyboxPicker.SetUniformColor(null);
            }
        }

        /// <summary>
        /// Keeps the geometry and the fog distances in step with a new model scale.
        /// </summary>
        public void ChangedModelScale()
        {
            if (geometry != null)
                geometry.ChangedModelScale();
            UpdateFogDistance();
        }

        /// <summary>
        /// v_location is read as a list of 3-vectors. The first is the target position; when there
        /// are more, the second is a look direction and entries 6 and 7 are read as flags, so such
        /// arrays need at least 8 values.
        /// </summary>
        public void TeleportCommand(double[] v_location, int[] hidden_layers = null)
        {
            if (v_location == null || v_location.Length < 3)
            {
                Debug.LogWarning("TeleportCommand: empty location");
                return;
            }

            float? look_angle = null;
            bool immediate = false;
            Vector3d[] locations = QCommand.Vec3dList(v_location);
            Vector3 position = (Vector3)locations[0];
            if (locations.Length > 1)
            {
                Vector3 direction = (Vector3)locations[1];
                // position.y is lowered by the current head height unless the height flag is set.
                bool absolute_height = v_location[6] > 0;
                immediate = v_location[7] > 0;
                // With rotate-world on, the model's new yaw is the head's yaw minus the stored
                // direction's yaw; for example, a head at 90° and a target at 30° give 60°.
                if (Dialog.SettingsScenes.GetOptionRotateWorld())
                {
                    Transform head = Baroque.GetHeadTransform();
                    Vector3 head_forward = head.forward;
                    float head_angle = Quaternion.LookRotation(head_forward).eulerAngles.y;
                    float target_angle = Quaternion.LookRotation(direction).eulerAngles.y;
                    look_angle = head_angle - target_angle;
                }
                if (!absolute_height)
                    position.y -= Baroque.GetHeadTransform().position.y;
            }

            bool change_layers = false;
            if (hidden_layers != null && all_layers != null)
            {
                // Out-of-range indices are ignored. A layer flag changes only when it differs, and
                // any change requests a layer update during the teleport.
                bool[] hidden = new bool[all_layers.Length];
                foreach (int index in hidden_layers)
                    if (index >= 0 && index < hidden.Length)
                        hidden[index] = true;
                for (int i = 0; i < hidden.Length; i++)
                    if (hidden[i] == all_layers[i].visible)
                    {
                        all_layers[i].visible = !hidden[i];
                        change_layers = true;
                    }
            }

            var t = new TeleportingRegular
            {
                destination_position = position,
                look_angle_degrees = look_angle,
                change_visible_layers = change_layers
            };
            // Immediate teleports keep the 0.12 s default fade instead of 0.5 s.
            if (!immediate)
                t.fadeout_time = 0.5f;
            t.Start();
        }

        /*************************************************************
         **** Teleporting
         *************************************************************/

        public abstract class TeleportingBase
        {
            /// <summary>
            /// Shared by all teleports: the time the latest queued teleport should end, so a new
            /// one starts after it instead of overlapping.
            /// </summary>
            static Timed.Time current_teleporting_end = Timed.Time.Zero;

            /// <summary>
            /// Location that a TeleportingBack can restore. Each teleport started outside sets it,
            /// clears it or leaves it as it is; a teleport started in any other tableau clears it.
            /// </summary>
            public static TeleportingBack location_before_most_recent_teleport = null;

            /// <summary>
            /// A value of 0 means no fade and no reserved time on the shared timeline.
            /// </summary>
            internal float fadeout_time = 0.12f;

            protected abstract void ChangeLocation(Model model);
            protected virtual TableauChanger.Tableau NewTableau(Model model)
            {
                return model.WarehouseShouldBeVisible()
                    ? TableauChanger.Tableau.Warehouse
                    : TableauChanger.Tableau.Outside;
            }
            protected enum TelepBack
            {
                TurnOff,
                TurnOn,
                KeepOldState
            }
            protected virtual TelepBack EnableTeleportingBack() => TelepBack.TurnOff;

            /// <summary>
            /// The start time is the later of now and the end of the previous teleport. A 0.5 s
            /// fade reserves 2 x 0.5 + 0.1 = 1.1 s; a zero fade reserves nothing, so the next
            /// teleport can start at the same moment.
            /// </summary>
            public void Start()
            {
                Timed.Time start_time = Timed.Time.Max(current_teleporting_end, BaroqueUI.Timed.time);
                current_teleporting_end = start_time;
                if (fadeout_time > 0)
                    current_teleporting_end += 2 * fadeout_time + 0.1f;
                SceneLoader.Get<SceneLoader>().StartCoroutine(CoroTeleport(start_time));
            }

            /// <summary>
            /// The tableau check below runs before ChangeLocation, so any saved location is the one
            /// being left.
            /// </summary>
            System.Collections.IEnumerator CoroTeleport(Timed.Time start_time)
            {
                if (start_time > BaroqueUI.Timed.time)
                    yield return new WaitForSeconds(start_time - BaroqueUI.Timed.time);

                var model = SceneLoader.Get<Model>();

                if (fadeout_time > 0)
                {
                    BaroqueUI.Baroque.FadeToColor(Color.black, fadeout_time);
                    // Waits slightly longer than the fade, so the change happens while the screen
                    // is black.
                    yield return new WaitForSeconds(fadeout_time + 0.01f);
                }

                TelepBack op = TelepBack.TurnOff;
                if (TableauChanger.currentTableau == TableauChanger.Tableau.Outside)
                    op = EnableTeleportingBack();

                switch (op)
                {
                    case TelepBack.TurnOn:
                        location_before_most_recent_teleport = new TeleportingBack
                        {
                            saved_position = model.transform.localPosition,
                            saved_rotation = model.transform.localRotation,
                            saved_scale = model.transform.localScale
                        };
                        break;
                    case TelepBack.TurnOff:
                        location_before_most_recent_teleport = null;
                        break;
                    case TelepBack.KeepOldState:
                        break;
                }

                // The location changes first, because NewTableau may test the new transform.
                ChangeLocation(model);
                TableauChanger.UpdateTableau(NewTableau(model));

                SceneLoader.Get<VSM_VRSketch>().RecomputeFull();
                model.SetShadowInfo();
                ToolBase.ChangedTopLevelScalePositionRotation(false, true);

                SceneLoader.Get<CustomizeController>().ResetTouchpadHighlights();

                // The fade-in is 0.08 s longer than the fade-out.
                if (fadeout_time > 0)
                    BaroqueUI.Baroque.FadeToColor(Color.clear, fadeout_time + 0.08f);
            }
        }

        /// <summary>
        /// Saves the starting location for a later TeleportingBack, unless
        /// KeepOldStateTeleportingBack is called before the coroutine reaches its tableau check.
        /// </summary>
        public abstract class TeleportingRegularOrStep : TeleportingBase
        {
            protected TelepBack teleporting_back = TelepBack.TurnOn;

            protected override TelepBack EnableTeleportingBack() => teleporting_back;
            public void KeepOldStateTeleportingBack()
            {
                teleporting_back = TelepBack.KeepOldState;
            }
        }

        public class TeleportingRegular : TeleportingRegularOrStep
        {
            internal Vector3 destination_position;
            internal float destination_scale;
            internal float? look_angle_degrees;
            internal bool change_visible_layers;

            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.Tableau.Outside;
            }
            /// <summary>
            /// Returns the world shift that puts the destination point, a model-local position, at
            /// the head's x and z at world height 0.
            /// </summary>
            public static Vector3 ComputeCameraPositionDelta(Vector3 destination_position)
            {
                var head_transform = Baroque.GetHeadTransform();
                var cur_pos = SceneLoader.Get<Model>().transform.TransformPoint(destination_position);

                var camera_pos = head_transform.position;
                camera_pos.y = 0;

                return camera_pos - cur_pos;
            }

            protected override void ChangeLocation(Model model)
            {
                // destination_scale 0, its default, means scale 1.
                model.transform.localScale = destination_scale == 0
                                                ? Vector3.one : Vector3.one * destination_scale;
                // Rotation and scale are set before the shift, because ComputeCameraPositionDelta
                // measures the destination with them.
                if (look_angle_degrees.HasValue)
                    (model.transform).localRotation = Quaternion.Euler(0, look_angle_degrees.Value, 0);

                // Follow the teleport target with our head.
                (model.transform).position += ComputeCameraPositionDelta(destination_position);

                // If the warehouse is hidden, reorient the component instances
                if (model.geometry != null && !model.WarehouseShouldBeVisible())
                {
                    // The reorientation point is the destination raised by 1.6 in model
                    // coordinates.
                    var pos = destination_position + new Vector3(0, 1.6f, 0);
                    model.geometry.bkgnd_thread.RReorientComponentInstances(pos);
                }

                if (change_visible_layers)
                    SceneLoader.Get<NetworkConn>().ChangeVisibleLayers();
                if (model.tutorial)
                    VRSketchTutorial.TutorialStand.HideTutorialStand();
            }
        }

        /// <summary>
        /// Shifts the model by a world offset and always ends outside.
        /// </summary>
        public class TeleportingStep : TeleportingRegularOrStep
        {
            internal Vector3 model_offset;

            protected override void ChangeLocation(Model model)
            {
                model.transform.position += model_offset;
            }
            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.Tableau.Outside;
            }
        }

        /// <summary>
        /// Restores a saved local transform. It always clears the saved location, so one save can
        /// be restored only once.
        /// </summary>
        public class TeleportingBack : TeleportingBase
        {
            internal Vector3 saved_position;
            internal Vector3 saved_scale;
            internal Quaternion saved_rotation;

            protected override TelepBack EnableTeleportingBack() => TelepBack.TurnOff;
            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.Tableau.Outside;
            }
            protected override void ChangeLocation(Model model)
            {
                model.transform.localPosition = saved_position;
                model.transform.localRotation = saved_rotation;
                model.transform.localScale = saved_scale;

                // If the warehouse is hidden, reorient the component instances
                if (model.geometry != null && !model.WarehouseShouldBeVisible())
                {
                    var pos = saved_position + new Vector3(0, 1.6f, 0);
                    model.geometry.bkgnd_thread.RReorientComponentInstances(pos);
                }
            }
        }

        /// <summary>
        /// Runs the deferred part of SetupEmptyModel under the fade: old children destroyed,
        /// section plane erased, model placed by the new bounds. It keeps the default NewTableau,
        /// so the tableau follows WarehouseShouldBeVisible after rescaling.
        /// </summary>
        class TeleportingRemoveLargeSketch : TeleportingBase
        {
            internal GameObject[] remove;
            internal Vector3d[] min_max;

            protected override void ChangeLocation(Model model)
            {
                if (remove != null)
                {
                    foreach (var go in remove)
                        Destroy(go);
                }
                T_SectionPlane.EraseSectionPlane();
                model.SetOriginalScale(min_max[0], min_max[1]);
            }
        }

        /// <summary>
        /// Rotates the model about fix_point when both optionals are given; otherwise only the
        /// tableau is evaluated again.
        /// </summary>
        class TeleportingWarehouseAppearsOrDisappears : TeleportingBase
        {
            internal Quaternion? target_model_rotation;
            internal Vector3? fix_point;

            /// <summary>
            /// new hides the base Start, so this version runs only through a reference of this
            /// type. ScalerRotater stays disabled while the rotation is pending and is turned back
            /// on in ChangeLocation.
            /// </summary>
            public new void Start()
            {
                base.Start();
                if (target_model_rotation != null && fix_point != null)
                    (SceneLoader.Get<ScalerRotater>()).gameObject.SetActive(false);
            }

            protected override void ChangeLocation(Model model)
            {
                if (target_model_rotation != null && fix_point != null)
                {
                    // Records fix_point in model coordinates before rotating; afterwards the model
                    // is shifted so that the same local point lands on fix_point again.
                    var delta = model.transform.InverseTransformPoint(
                        (Vector3)fix_point);
                    model.transform.rotation = (Quaternion)target_model_rotation;
                    var pos = model.transform.TransformPoint(delta);
                    model.transform.position += (Vector3)fix_point - pos;
                    (SceneLoader.Get<ScalerRotater>()).gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Resets the transform, measures the bounds at unit scale, and rescales as for a fresh
        /// model. Started from outside, it saves the current location for a way back.
        /// </summary>
        public class TeleportingBackToWarehouse : TeleportingBase
        {
            internal bool change_visible_layers;
            protected override TelepBack EnableTeleportingBack() => TelepBack.TurnOn;

            protected override void ChangeLocation(Model model)
            {
                model.transform.localScale = Vector3.one;
                model.transform.position = Vector3.zero;
                model.transform.rotation = Quaternion.identity;
                // With the identity transform set just above, these bounds are in model units.
                var bounds = model.GetWorldBoundsIncludingY0();
                model.SetOriginalScale((Vector3d)bounds.min, (Vector3d)bounds.max);
                if (change_visible_layers)
                    SceneLoader.Get<NetworkConn>().ChangeVisibleLayers();
            }
        }

        public class TeleportingTurnInPlace : TeleportingBase
        {
            internal float? angle_degrees;
            internal Vector3 global_position;

            /// <summary>
            /// Constructor with a controller and degrees
            /// </summary>
            public TeleportingTurnInPlace(BaroqueUI.Controller ctrl, float angle_degrees)
            {
                // In the warehouse the turn is about the world origin with no fade. Outside it is
                // about the controller, with the angle negated.
                if (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse)
                {
                    global_position = Vector3.zero;
                    this.fadeout_time = 0f;   /* no flickering when moving inside warehouse */
                }
                else
                {
                    global_position = ctrl.position;
                    angle_degrees = -angle_degrees;
                }
                this.angle_degrees = angle_degrees;
            }

            /// <summary>
            /// Constructor with a fix point
            /// </summary>
            public TeleportingTurnInPlace(Vector3 fix_point)
            {
                // angle_degrees stays null, so ChangeLocation resets the yaw to 0 about this
                // point.
                this.global_position = fix_point;
            }

            protected override TelepBack EnableTeleportingBack() => TelepBack.KeepOldState;
            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.currentTableau;  // unchanged
            }
            protected override void ChangeLocation(Model model)
            {
                if (angle_degrees != null)
                    TurnModel(model, global_position, (float)angle_degrees, false);
                else
                    TurnModel(model, global_position, 0f, true);
            }

            /// <summary>
            /// Sets the yaw, either absolute or added to the current local yaw, and drops any pitch
            /// and roll. It then shifts the model so the model point that was at global_fixpoint is
            /// back there: the shift is the new local offset minus the old one, carried to world
            /// space.
            /// </summary>
            public static void TurnModel(Model model, Vector3 global_fixpoint,
                                         float angle_degrees, bool absolute_angle = false)
            {
                var local_fixpoint = model.transform.InverseTransformPoint(global_fixpoint);

                float yangle;
                if (absolute_angle)
                    yangle = angle_degrees;
                else
                    yangle = angle_degrees + model.transform.localRotation.eulerAngles.y;

                var rot = Quaternion.Euler(0, yangle, 0);
                model.transform.localRotation = rot;

                // Adjust the model's position because the roation changed the fix point
                var local_fixpoint2 = model.transform.InverseTransformPoint(global_fixpoint);
                model.transform.position += model.transform.TransformVector(
                    local_fixpoint2 - local_fixpoint);
            }
        }

        /// <summary>
        /// Moves nothing itself, so starting it runs only the shared fade and refresh steps, with
        /// the tableau and saved location unchanged.
        /// </summary>
        public class TeleportingContinuousMovementDone : TeleportingBase
        {
            protected override TelepBack EnableTeleportingBack() => TelepBack.KeepOldState;
            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.currentTableau;  // unchanged
            }
            protected override void ChangeLocation(Model model)
            {
                // nothing
            }
        }

        /// <summary>
        /// Moves nothing but forces the tableau to Outside, leaving the saved location unchanged.
        /// </summary>
        public class TeleportingOutOfWarehouse : TeleportingBase
        {
            protected override TelepBack EnableTeleportingBack() => TelepBack.KeepOldState;
            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.Tableau.Outside;
            }
            protected override void ChangeLocation(Model model)
            {
                /* nothing */
            }
        }

        /// <summary>
        /// Set by ComputeTopLevelScale, or to 1 for small tutorial models; WarehouseShouldBeVisible
        /// compares the current scale against it.
        /// </summary>
        float toplevel_scale = 1.0f;
        Vector3 toplevel_position;

        /// <summary>
        /// Encodes a floor rectangle as a scale and offset that map world x to v.x + v.z·x, and z
        /// likewise. For bounds x and z -1 to 1 with min.y -1, the margin is 1, the size 4 and the
        /// origin -2, giving v.z = 0.25 and v.x = 0.5, so x = -2 maps to 0 and x = 2 to 1. The
        /// vector is zero outside the warehouse, when the model does not reach below -0.003, or
        /// when it is flat in x or z.
        /// </summary>
        public void ChangeHoleInGround()
        {
            var v = new Vector4();
            if (!(TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse))
            {
                v = Vector4.zero;
            }
            else
            {
                var model_bounds = GetWorldBoundsIncludingY0();
                var model_size = model_bounds.max - model_bounds.min;
                if (model_bounds.min.y > MIN_Y_IN_WAREHOUSE / 500f ||
                    model_size.x < 0.001f || model_size.z < 0.001f)
                {
                    v = Vector4.zero;
                }
                else
                {
                    float depth = Mathf.Abs(model_bounds.min.y);
                    float ground_margin = 1f * Mathf.Pow(depth, 0.35f);
                    var ground_size = new Vector3(
                        model_size.x + ground_margin * 2f, 1f, model_size.z + ground_margin * 2f);
                    var ground_origin = new Vector3(
                        model_bounds.min.x - ground_margin, -0.001f,
                        model_bounds.min.z - ground_margin);
                    v.z = 1f / ground_size.x;
                    v.w = 1f / ground_size.z;
                    v.x = -v.z * ground_origin.x;
                    v.y = -v.w * ground_origin.z;
                }
            }
            Shader.SetGlobalVector("CustomHoleInFloor", v);
        }
    }
}

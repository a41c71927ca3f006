/*
 * Casts a projectile arc from a controller or hand against the model's geometry and shows the
 * result as a coloured arc plus one of three reticles. TeleportDown starts a gesture. TeleportDrag
 * is then called every frame: it sets the shared static arc's start and velocity, and DrawArc asks
 * PostLineCast for the latest collision result. PostLineCast runs Th_FindProjectileCollision on a
 * background dispatcher, using a Parabola built in model-local coordinates. TeleportUp returns the
 * last valid floor point and ends the gesture through CancelArc. The gravity_setting setter must
 * run before any beam is computed, because it fills both the half gravity and the speed
 * multiplier.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4
{
public class Teleporter : MonoBehaviour
{
    /// <summary>
    /// The four arrays are indexed by gravity_setting and line up with each other; setting 1
    /// ("regular") gives exactly half of Physics.gravity at unit speed, while setting 3 ("flat")
    /// gives 0.016 g at four times the speed.
    /// </summary>
    private static readonly float[] gravities = { 0.575f, 0.5f, 0.69f, 0.016f };
    private static readonly float[] speed_multipliers = { 0.5f, 1f, 2.5f, 4 };
    public static readonly string[] GRAVITY_SETTINGS = { "short", "regular", "long", "flat" };
    const int DEFAULT_GRAVITY_SETTING = 1;
    /// <summary>
    /// Upper bound on the parabola parameter t in every BVH, box and tweaked-position search.
    /// </summary>
    const float arcDuration = 4.5f;

    public Color validArcColor = new Color(0.0f, 0.8f, 1.0f, 0.7f);
    public Color invalidArcColor = new Color(0.8f, 0f, 0.3f, 0.7f);
    public Color animationArcColor = new Color(0f, 0.73f, 0.324f, 0.7f);
    public Material teleportMaterial;

    public O_PointerWithScale invalidReticlePrefab;
    public O_PointerWithScale destinationReticlePrefab;
    public O_PointerWithScale animationReticlePrefab;

    /// <summary>
    /// Static, so every Teleporter shares one arc; the first instance to run Start creates it.
    /// </summary>
    private static TeleportArc arc;
    private Model model;
    private Transform invalid_reticle;
    private Transform destination_reticle;
    private Transform animation_reticle;
    private Vector3 destination_position;
    private bool destination_valid;
    private bool choosing_destination;
    private bool destination_visible;
    private int _gravity_setting;
    private Vector3 _half_gravity;
    private float _speed_multiplier;

    /// <summary>
    /// The vector (0,3,10) is pitched a further 25 degrees upward, giving a magnitude of about
    /// 10.44 before the speed multiplier is applied.
    /// </summary>
    private static Vector3 _BEAM_DIR = Quaternion.Euler(-25, 0, 0) * new Vector3(0, 3, 10);
    private static Vector3 _HAND_BEAM_DIR = Quaternion.Euler(0f, 0f, 0f) * new Vector3(0f, 3f, 10f);

    public void Reset()
    {
        teleportMaterial = Resources.Load("BaroqueUI/TeleportPointer") as Material;
        validArcColor = new Color(0.0f, 0.8f, 1.0f, 0.7f);
        invalidArcColor = new Color(0.8f, 0f, 0.3f, 0.7f);
    }

    void Start()
    {
        model = SceneLoader.Get<Model>();

        // Only the first Teleporter to start builds the arc and reticles; any later one keeps just
        // its model reference.
        if (arc != null)
            return;

        arc = this.gameObject.AddComponent<TeleportArc>();

        gravity_setting = DEFAULT_GRAVITY_SETTING;

        // Reticles are children of the model transform, so their local pose is in model
        // coordinates, which is what GetDestinationPosRot returns.
        invalid_reticle = Instantiate(invalidReticlePrefab, model.transform).transform;
        invalid_reticle.gameObject.SetActive(false);
        destination_reticle = Instantiate(destinationReticlePrefab, model.transform).transform;
        destination_reticle.gameObject.SetActive(false);
        animation_reticle = Instantiate(animationReticlePrefab, model.transform).transform;
        animation_reticle.gameObject.SetActive(false);
    }

    /// <summary>
    /// The out parameter shadows the static field, which is why the field is written as
    /// Teleporter.arc.
    /// </summary>
    public bool TryCurrentArcIfActive(out TeleportArc arc)
    {
        if (Teleporter.arc.BeamIsEnabled())
        {
            arc = Teleporter.arc;
            return true;
        }
        else
        {
            arc = null;
            return false;
        }
    }

    /// <summary>
    /// Values outside 0..3 throw from the array lookups; a valid value updates the gravity and
    /// speed together, so the two never disagree.
    /// </summary>
    public int gravity_setting
    {
        get {
            return _gravity_setting;
        }
        set {
            _gravity_setting = value;
            _half_gravity = gravities[_gravity_setting] * Physics.gravity;
            _speed_multiplier = speed_multipliers[_gravity_setting];
        }
    }

    /// <summary>
    /// A fresh dispatcher starts at NoResult, so the first frame of a new gesture hides the arc
    /// instead of showing the previous gesture's hit.
    /// </summary>
    public void TeleportDown ()
    {
        DropCache ();
        choosing_destination = true;
    }

    private LineCasterDispatcher dispatcher;

    /// <summary>
    /// Knuckles controllers get a small origin offset mirrored in x by controller index. "Other"
    /// controllers get a straight-forward beam of the same length, so speed is kept but the upward
    /// tilt is dropped. Every other model uses the tilted beam with no offset.
    /// </summary>
    public void BeamOriginAndDirection(Controller controller, out Vector3 origin, out Vector3 direction)
    {
        Vector3 offset = Vector3.zero;
        Vector3 beamdir = _BEAM_DIR;
        switch (controller.controllerModel) {
        case Controller.Model.Knuckles:
            if (controller.index == 0)
            {
                offset = new Vector3 (0.0116f, -0.0138f, -0.0214f);
            }
            else
            {
                offset = new Vector3 (-0.0116f, -0.0138f, -0.0214f);
            }
            break;
        case Controller.Model.Other:
            beamdir = new Vector3(0, 0, beamdir.magnitude);
            break;
        }
        origin = controller.transform.TransformPoint(offset);
        direction = controller.hotspot.TransformDirection(beamdir) * _speed_multiplier;
    }

    public void BeamOriginAndDirection(Transform hand_transform, out Vector3 origin, out Vector3 direction)
    {
        origin = hand_transform.position;
        direction = hand_transform.TransformDirection(_HAND_BEAM_DIR) * _speed_multiplier;
    }

    public class TeleportIcon
    {
        public Vector3 center;
        public float icon_size;
        public bool selected;
        public O_Pointer icon_inactive;
        public O_Pointer icon_active;
    }

    /// <summary>
    /// Called in the Building case to pose the destination reticle.
    /// </summary>
    public delegate void SetBuildingPos (Transform tr);

    /// <summary>
    /// check_anim_ggeom is input to the cast; anim_ggeom is written back on a HitAnim result.
    /// </summary>
    public struct TeleportAnim
    {
        public bool check_anim_ggeom;
        public GroupGeometry anim_ggeom;
    }

    /// <summary>
    /// The building pose is the hotspot rotated a further 73.3 degrees (30 + 43.3) about its x
    /// axis.
    /// </summary>
    public void TeleportDrag(Controller controller, List<TeleportIcon> icons, ref TeleportAnim anim)
    {
        Vector3 origin, direction;
        BeamOriginAndDirection(controller, out origin, out direction);
        TeleportDrag(
            origin, direction, t =>
                t.SetPositionAndRotation(controller.hotspot.transform.position,
                    controller.hotspot.transform.rotation * Quaternion.Euler(30, 0, 0) * Quaternion.Euler(43.3f, 0, 0)),
            ref anim);
    }

    /// <summary>
    /// Does nothing until TeleportDown has been called. All visibility flags are reset every call,
    /// so the reticles reflect only this frame's result.
    /// </summary>
    public void TeleportDrag(Vector3 beam_origin, Vector3 beam_direction, SetBuildingPos set_building_pos, ref TeleportAnim anim)
    {
        if (!choosing_destination)
        {
            return;
        }

        arc.startPos = beam_origin;
        arc.projectileVelocity = beam_direction;

        destination_valid = false;
        destination_visible = false;
        bool invalid_visible = false;
        bool building_visible = false;
        bool animation_visible = false;
        var reticle_color = invalidArcColor;
        GeomCastHit hitInfo;
        Vector3 global_pos = Vector3.zero, global_normal = Vector3.zero;
       
        // The cast runs only while the model's up axis is within about 26 degrees of vertical (y >
        // 0.9); otherwise the result is NoResult, the arc is hidden and every reticle is switched
        // off.
        switch (DrawArc(out hitInfo, model.transform.up.y > 0.9f, anim.check_anim_ggeom))
        {
        // Only HitOk makes the destination valid and stores destination_position for TeleportUp.
        case LineCastResult.HitOk:
            hitInfo.Model2GlobalCoords(model.transform, out global_pos, out global_normal);
            destination_visible = true;
            reticle_color = validArcColor;
            destination_valid = true;
            building_visible = true;
            destination_reticle.position = destination_position = global_pos;
            destination_reticle.localRotation = Quaternion.identity;
            destination_reticle.localScale = Vector3.one * 0.5f;
            break;
        // The invalid reticle is shown and the arc keeps invalidArcColor; destination_valid stays
        // false, so TeleportUp will not teleport.
        case LineCastResult.HitStop:
            hitInfo.Model2GlobalCoords(model.transform, out global_pos, out global_normal);
            destination_visible = true;
            invalid_visible = true;
            break;
        // Pointing at a group that is not clickable shows no reticle, but anim_ggeom is still
        // reported through anim.
        case LineCastResult.HitAnim:
            anim.anim_ggeom = hitInfo.anim_ggeom;
            hitInfo.Model2GlobalCoords(model.transform, out global_pos, out global_normal);
            animation_visible = DynComp.AnimationContext.GroupIsClickable(anim.anim_ggeom.gdef);
            destination_visible = animation_visible;
            reticle_color = animationArcColor;
            break;
        case LineCastResult.Building:
            set_building_pos(destination_reticle);
            // Parent inverse scale cancels the model's scale; for a uniform model scale of 2 this
            // gives a local scale of 0.05, which is 0.1 in world size.
            destination_reticle.localScale = Vector3.one * 0.1f * invalid_reticle.parent.InverseTransformVector(Vector3.up).y;
            building_visible = true;
            break;
        // No reticle is shown; the hit icon is flagged so the caller can highlight it.
        case LineCastResult.HitIcon:
            reticle_color = validArcColor;
            hitInfo.icon.selected = true;
            break;
        }
        if (destination_visible)
        {
            // Set for every visible case even when the invalid reticle stays hidden, because
            // GetDestinationPosRot reads it and the animation reticle copies it. The extra
            // 90-degree x rotation turns the reticle's local up axis onto the surface normal.
            invalid_reticle.position = global_pos;
            invalid_reticle.rotation = Quaternion.LookRotation(global_normal) * Quaternion.Euler(90, 0, 0);
            if (animation_visible)
            {
                animation_reticle.SetPositionAndRotation(invalid_reticle.position, invalid_reticle.rotation);
                // Some animations move the model by attaching the model to another object
                // with scale factor, so a plain unit scale would be wrong.
                // Such scaling does not occur for scaling animation
                // but occurs for translation/rotation animation.
                float scaling = animation_reticle.parent.lossyScale.y;
                // Example: a parent lossy scale of 4 gives sqrt 2, local scale 0.5, and a world
                // size of 2, so the reticle grows only with the square root of the model scale.
                scaling = Mathf.Sqrt(scaling);   // Smooth out the scaling factor if > 1
                animation_reticle.localScale = Vector3.one / scaling;
            }
        }
        invalid_reticle.gameObject.SetActive(invalid_visible);
        destination_reticle.gameObject.SetActive(building_visible);
        animation_reticle.gameObject.SetActive(animation_visible);
        arc.SetColor(reticle_color);
    }

    /// <summary>
    /// Succeeds for any visible result, including HitStop and HitAnim, not just valid floor hits.
    /// The pose is the invalid reticle's local pose, which is in model coordinates.
    /// </summary>
    public bool GetDestinationPosRot(out Vector3 pos, out Quaternion rot, out int kind)
    {
        if (!choosing_destination || !destination_visible)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            kind = 0;
            return false;
        }
        else
        {
            pos = invalid_reticle.localPosition;
            rot = invalid_reticle.localRotation;
            kind = 1;
            return true;
        }
    }

    public Overlay GetCurrentOverlay()
    {
        if (!choosing_destination) return null;
        Transform reticle;
        // Priority is destination, then invalid, then animation. The result is null when nothing
        // is active or the chosen reticle carries no Overlay.
        if (destination_reticle.gameObject.activeSelf) reticle = destination_reticle;
        else if (invalid_reticle.gameObject.activeSelf) reticle = invalid_reticle;
        else if (animation_reticle.gameObject.activeSelf) reticle = animation_reticle;
        else return null;
        return reticle.GetComponent<Overlay>();
    }

    public bool TeleportUp (out Vector3 global_dest_pt)
    {
        // Validity is read before CancelArc clears it. The point is filled even when false is
        // returned, so callers should use it only on true.
        bool teleport = (choosing_destination && destination_valid);
        global_dest_pt = destination_position;
        CancelArc();
        return teleport;
    }

    public void CancelArc()
    {
        // Outside a gesture this returns at once, so a second call has no further effect.
        if (!choosing_destination)
        {
            return;
        }

        arc.Hide();
        DropCache ();

        invalid_reticle.gameObject.SetActive(false);
        destination_reticle.gameObject.SetActive(false);
        animation_reticle.gameObject.SetActive(false);
        destination_valid = false;
        choosing_destination = false;
        destination_visible = false;
    }

    /// <summary>
    /// The abandoned dispatcher's pending job still writes only into its own fields, so it cannot
    /// leak into the next gesture.
    /// </summary>
    private void DropCache()
    {
        dispatcher = null;
    }

    private enum LineCastResult
    {
        NoResult,
        HitOk,
        HitStop,
        Miss,
        Building,
        HitIcon,
        HitAnim,
    }

    /// <summary>
    /// Both fields are written by the background job and read by the main thread, always under a
    /// lock on the dispatcher.
    /// </summary>
    private class LineCasterDispatcher : BkgndThread.Dispatcher
    {
        internal GeomCastHit hitInfo = new GeomCastHit();
        internal LineCastResult result = LineCastResult.NoResult;
    }

    /// <summary>
    /// Returns whatever result the dispatcher holds when the lock is taken. If the job just
    /// scheduled has not run yet, that is an earlier frame's result, or NoResult with a default hit
    /// on a fresh dispatcher.
    /// </summary>
    private LineCastResult PostLineCast(bool check_anim_ggeom, out GeomCastHit hitInfo)
    {
        var geometry = model.geometry;
        var dispatcher = this.dispatcher;
        if (dispatcher == null)
            dispatcher = this.dispatcher = new LineCasterDispatcher();
        // Every Transform conversion is done here on the main thread, so the scheduled job works
        // only on plain vectors. Only the y part of the local half gravity is kept as the
        // parabola's A.
        var local_half_gravity = model.transform.InverseTransformVector(_half_gravity);
        // Regular half gravity in model space, used for the bounce parabola whatever the current
        // gravity setting.
        var half_g_reg_y = model.transform.InverseTransformVector(0.5f * Physics.gravity).y;
        var parabola = new Parabola()
        {
            A = local_half_gravity.y,
            startPos = model.transform.InverseTransformPoint(arc.startPos),
            projectileVelocity = model.transform.InverseTransformVector(arc.projectileVelocity),
            confirmVertex = T_SectionPlane.MakeVertexConfirmation()
        };
        dispatcher.Schedule(() =>
        {
            GeomCastHit th_hitInfo;
            var th_result = Th_FindProjectileCollision(geometry, parabola, half_g_reg_y, check_anim_ggeom, out th_hitInfo);
            lock (dispatcher) {
                dispatcher.hitInfo = th_hitInfo;
                dispatcher.result = th_result;
            }
        });
        lock (dispatcher) {
            hitInfo = dispatcher.hitInfo;
            return dispatcher.result;
        }
    }

    /// <summary>
    /// NoResult (and any case not listed) hides the arc and returns early. A Miss is drawn with an
    /// infinite hit time, so the arc runs its full length.
    /// </summary>
    private LineCastResult DrawArc(out GeomCastHit hitInfo, bool valid, bool check_anim_ggeom)
    {
        LineCastResult result;
        if (valid)
        {
            result = PostLineCast(check_anim_ggeom, out hitInfo);
        }
        else
        {
            hitInfo = default(GeomCastHit);
            result = LineCastResult.NoResult;
        }

        switch (result)
        {
        case LineCastResult.HitOk:
        case LineCastResult.HitStop:
        case LineCastResult.HitIcon:
        case LineCastResult.HitAnim:
            arc.arcHitTime = hitInfo.hit_time;
            break;
        case LineCastResult.Miss:
            arc.arcHitTime = float.MaxValue;
            break;
        default:
            arc.Hide();
            return result;
        }
        arc.initial_beam_thickness = 1.0f;
        // An icon hit is drawn thin with zero half gravity. Every other hit is drawn with the
        // current gravity and a thickness that follows the model's y scale.
        if (result == LineCastResult.HitIcon)
        {
            arc.final_beam_thickness = 0.3f;
            arc.current_half_gravity = Vector3.zero;
        }
        else
        {
            arc.final_beam_thickness = SceneLoader.Get<Model>().transform.localScale.y;
            arc.current_half_gravity = _half_gravity;
        }
        // Only a valid floor hit gets a floor point, converted from model to global coordinates.
        if (result == LineCastResult.HitOk)
            arc.floor_point = model.transform.TransformPoint(hitInfo.w_point);
        else
            arc.floor_point = null;
        arc.DrawArc();
        return result;
    }

    /// <summary>
    /// Runs on the background thread, so it uses unsynchronized BVH access. Order of checks:
    /// animated positions, then the main BVH, the clickable-group test, the floor-slope test, one
    /// bounce off the hit surface, and finally the model's y = 0 plane.
    /// </summary>
    private LineCastResult Th_FindProjectileCollision(Geometry geometry, Parabola parabola, float secondary_A, bool check_anim_ggeom, out GeomCastHit hitInfo)
    {
        float t_pos_anim = Mathf.Infinity;
        GroupGeometry anim_ggeom = null;
        if (check_anim_ggeom)
            t_pos_anim = parabola.IntersectWithTweakedPositions(geometry, arcDuration, out anim_ggeom);
        var model_access = geometry.UnsynchronizedBVHAccess;
        FaceGeometry face_geom = parabola.IntersectInsideBVHTree(model_access, arcDuration);
        if (face_geom == null)
        {
            if (anim_ggeom != null && t_pos_anim < arcDuration)
                return parabola.HitAlreadyAnimated(t_pos_anim, anim_ggeom, out hitInfo);
        }
        else
        {
            float t_pos = parabola.IntersectWithFace(face_geom, out hitInfo);
            // An animated hit wins when it is not later than the face hit by more than 1e-5, so
            // ties go to the animation.
            if (anim_ggeom != null && t_pos_anim < t_pos + 0.00001f)
                return parabola.HitAlreadyAnimated(t_pos_anim, anim_ggeom, out hitInfo);
            if (check_anim_ggeom)
            {
                hitInfo.anim_ggeom = T_Animation.GetClickableGroup(face_geom.group_geom);
                if (hitInfo.anim_ggeom != null)
                    return LineCastResult.HitAnim;
            }
            var normal = hitInfo.w_normal;
            // The normal already faces the incoming arc. Accepting y > 0.48 accepts surfaces
            // tilted up to about 61 degrees from horizontal; ceilings hit from below have negative
            // y and fail.
            if (normal.y > 0.48f)
                return LineCastResult.HitOk;
            // Keeps the horizontal normal and flips the vertical one, scaled by 1.2. A wall with
            // normal (1,0,0) bounces at (1.2,0,0). A ceiling with normal (0,-1,0) gives a dot of
            // -1.2, so the velocity is zeroed and the point simply falls.
            var reflect = normal * 1.2f;
            reflect.y = -reflect.y;
            if (Vector3.Dot(normal, reflect) <= 0.001f)
                reflect = Vector3.zero;
            var reflected_parabola = new Parabola()
            {
                startPos = hitInfo.w_point + hitInfo.w_normal * 0.001f,
                projectileVelocity = reflect,
                A = secondary_A,
                confirmVertex = parabola.confirmVertex
            };
            face_geom = reflected_parabola.IntersectInsideBVHTree(model_access, 1.0f);
            if (face_geom != null)
            {
                GeomCastHit hitInfo2;
                reflected_parabola.IntersectWithFace(face_geom, out hitInfo2);
                if (hitInfo2.w_normal.y > 0.48f)
                {
                    // hit_time stays at the first impact, so the arc is drawn to the wall while
                    // the destination becomes the landing point.
                    hitInfo.w_point = hitInfo2.w_point;
                    hitInfo.w_normal = hitInfo2.w_normal;
                    return LineCastResult.HitOk;
                }
            }
            return LineCastResult.HitStop;
        }
        // With no face hit, the model's y = 0 plane is tried. A landing there counts only inside
        // the model bounds, with extents scaled by 1.4, stretched down to y = 0, and grown by 5
        // units in size on each axis.
        if (parabola.IntersectWithXZPlane(out hitInfo))
        {
            Bounds model_bounds = model_access.GetBoundsOrZero();
            model_bounds.extents = model_bounds.extents * 1.4f;
            Vector3 bottom_center = model_bounds.center;
            bottom_center.y = 0;
            model_bounds.Encapsulate(bottom_center);
            model_bounds.Expand(5.0f);
            if (model_bounds.Contains(hitInfo.w_point))
                return LineCastResult.HitOk;
        }
        return LineCastResult.Miss;
    }

    /// <summary>
    /// Position at parameter t is startPos + projectileVelocity*t + (0, A*t*t, 0) in model-local
    /// coordinates, so A is half the vertical acceleration and is negative for downward gravity.
    /// </summary>
    private struct Parabola
    {
        internal Vector3 startPos;
        internal Vector3 projectileVelocity;
        internal float A;
        internal T_SectionPlane.VertexConfirmation confirmVertex;

        /// <summary>
        /// Returns the parameter at which the arc enters the box, or Infinity, so BVH nodes can be
        /// pruned. The first discriminant rejects arcs whose apex never reaches bbox.min.y. The x
        /// and z slab tests check an entry through a side face. The two quadratic roots then check,
        /// with A negative, rising entry through the bottom face and falling entry through the top
        /// face.
        /// </summary>
        internal float IntersectWithBBox(ref BVH.BBox bbox)
        {
            var Vy = projectileVelocity.y;
            var Y = startPos.y - bbox.min.y;
            var D = Vy*Vy - 4*A*Y;
            if (D <= 0)
                return Mathf.Infinity;
            float tx, tz;
            // Set when the side entry through x lands outside the z span; if the z entry then also
            // lands outside the x span, neither side face is entered.
            bool far_result_is_out_of_x = false;
            if (projectileVelocity.x > 0)
            {
                var x_ray = bbox.min.x - startPos.x;
                if (x_ray > 0)
                    tx = x_ray / projectileVelocity.x;
                else if (startPos.x > bbox.max.x)
                    return Mathf.Infinity;
                else
                    tx = Mathf.Infinity;
            }
            else
            {
                var x_ray = bbox.max.x - startPos.x;
                if (x_ray < 0)
                    tx = x_ray / projectileVelocity.x;
                else if (startPos.x < bbox.min.x)
                    return Mathf.Infinity;
                else
                    tx = Mathf.Infinity;
            }
            if (tx < arcDuration)
            {
                var z2 = startPos.z + projectileVelocity.z * tx;
                if (bbox.min.z <= z2 && z2 <= bbox.max.z)
                {
                    var y2 = startPos.y + Vy * tx + A * tx * tx;
                    if (bbox.min.y <= y2 && y2 <= bbox.max.y)
                        return tx;
                }
                else 
                    far_result_is_out_of_x = true;
            }
            else if (bbox.Contains(startPos))
                return 0;
            if (projectileVelocity.z > 0)
            {
                var z_ray = bbox.min.z - startPos.z;
                if (z_ray > 0)
                    tz = z_ray / projectileVelocity.z;
                else if (startPos.z > bbox.max.z)
                    return Mathf.Infinity;
                else
                    tz = Mathf.Infinity;
            }
            else
            {
                var z_ray = bbox.max.z - startPos.z;
                if (z_ray < 0)
                    tz = z_ray / projectileVelocity.z;
                else if (startPos.z < bbox.min.z)
                    return Mathf.Infinity;
                else
                    tz = Mathf.Infinity;
            }
            if (tz < arcDuration)
            {
                var x2 = startPos.x + projectileVelocity.x * tz;
                if (bbox.min.x <= x2 && x2 <= bbox.max.x)
                {
                    var y2 = startPos.y + Vy * tz + A * tz * tz;
                    if (bbox.min.y <= y2 && y2 <= bbox.max.y)
                        return tz;
                }
                else if (far_result_is_out_of_x)
                    return Mathf.Infinity;
            }

            //   A * t^2 + Vy * t + Y == 0
            //=> t == (-Vy ± sqrt(D)) / (2 * A)
            var t2A = (-Vy + Mathf.Sqrt(D)) / (2 * A);
            // With A negative this root is the earlier one and is positive only when starting
            // below min.y, so it is the upward crossing into the box.
            if (t2A > 0)
            {
                var x2 = startPos.x + projectileVelocity.x * t2A;
                var z2 = startPos.z + projectileVelocity.z * t2A;
                if (bbox.min.x <= x2 && x2 <= bbox.max.x && bbox.min.z <= z2 && z2 <= bbox.max.z)
                    return t2A;
            }
            Y = startPos.y - bbox.max.y;
            D = Vy*Vy - 4*A*Y;
            if (D <= 0)
                return Mathf.Infinity;
            // With A negative this is the later root, where the arc descends through max.y.
            t2A = (-Vy - Mathf.Sqrt(D)) / (2 * A);
            if (t2A > 0)
            {
                var x2 = startPos.x + projectileVelocity.x * t2A;
                var z2 = startPos.z + projectileVelocity.z * t2A;
                if (bbox.min.x <= x2 && x2 <= bbox.max.x && bbox.min.z <= z2 && z2 <= bbox.max.z)
                    return t2A;
            }
            return Mathf.Infinity;
        }

        private struct BestTwo
        {
            internal float t1, t2;
            /// <summary>
            /// Keeps t1 &lt;= t2 as the two smallest values added: with t1=1, t2=3, Add(2) gives
            /// t2=2, then Add(0.5) gives t1=0.5, t2=1.
            /// </summary>
            internal void Add(float t)
            {
                if (t < t2)
                {
                    if (t < t1)
                    {
                        t2 = t1;
                        t1 = t;
                    }
                    else
                        t2 = t;
                }
            }
        }

        /// <summary>
        /// Substitutes the parabola into n·p + d = 0 to get a quadratic in t. The near-linear case
        /// returns its single root as t2 with t1 at negative infinity. Tangent or missing arcs
        /// return -1 for both, so callers' "0 &lt;" tests reject them. Negating the root term when
        /// a &lt; 0 keeps t1 &lt;= t2.
        /// </summary>
        private void IntersectWithPlane(Vector3 n, float d, out float t1, out float t2)
        {
            // (d + n * startPos) + (n * projSpeed * t) + (n.y * A * t * t) = 0
            var a = A * n.y;
            var b = Vector3.Dot(projectileVelocity, n);
            var c = Vector3.Dot(startPos, n) + d;
            if (Mathf.Abs(a) < 0.000001f)
            {
                t1 = Mathf.NegativeInfinity;
                t2 = -c / b;
                return;
            }
            var det = b*b - 4*a*c;
            if (det <= 0)
            {
                t1 = t2 = -1;
                return;
            }
            det = Mathf.Sqrt(det);
            if (a < 0)
                det = -det;
            t1 = (-b - det) / (2 * a);
            t2 = (-b + det) / (2 * a);
        }

        private Vector3 PointIntersection(float t1)
        {
            Vector3 intersect = startPos + projectileVelocity * t1;
            intersect.y += A * t1 * t1;
            return intersect;
        }

        /// <summary>
        /// Derivative of the position: only the y component changes, by 2*A*t.
        /// </summary>
        private Vector3 VelocityIntersection(float t1)
        {
            Vector3 v = projectileVelocity;
            v.y += 2 * A * t1;
            return v;
        }

        /// <summary>
        /// Hidden faces are never hit. The earlier plane crossing is tried first; a crossing counts
        /// only if the point lies inside the face and confirmVertex accepts it. If the earlier
        /// crossing passes through a see-through face, the later crossing is tried.
        /// </summary>
        public float IntersectWithFace(FaceGeometry face_geom)
        {
            if (face_geom._hidden_flag)
                return Mathf.Infinity;
            var plane = face_geom.GetLocalPlane();
            Vector3 n = (Vector3)plane.normal;
            float d = (float)plane.distance;

            IntersectWithPlane(n, d, out float t1, out float t2);
            if (0 < t1)
            {
                Vector3 intersection = PointIntersection(t1);
                if (face_geom.PointInsideFace(intersection) && confirmVertex(intersection))
                {
                    t1 = HitUnlessWindow(face_geom, n, t1);
                    if (t1 != Mathf.Infinity)
                        return t1;
                }
            }
            if (0 < t2)
            {
                Vector3 intersection = PointIntersection(t2);
                if (face_geom.PointInsideFace(intersection) && confirmVertex(intersection))
                    return HitUnlessWindow(face_geom, n, t2);
            }
            return Mathf.Infinity;
        }

        /// <summary>
        /// Picks the face side the arc arrives on (mat1 against the normal, mat2 otherwise), so the
        /// dot product below is never positive. With alpha 0.9 the threshold is -0.889: the arc
        /// passes through only within about 27 degrees of head-on. With alpha at or below 0.5, any
        /// non-grazing arc passes.
        /// </summary>
        private float HitUnlessWindow(FaceGeometry face_geom, Vector3 normal, float t)
        {
            var velocity = projectileVelocity;
            velocity.y += 2 * A * t;
            Vector3 n;
            float face_alpha;
            if (Vector3.Dot(velocity, normal) < 0)
            {
                n = normal;
                face_alpha = face_geom.fdef.mat1.color.a;
            }
            else
            {
                n = -normal;
                face_alpha = face_geom.fdef.mat2.color.a;
            }
            if (face_alpha < 0.95f)
            {
                float cosine = (0.5f - face_alpha) * (1 / 0.45f);
                if (cosine > Vector3.Dot(velocity.normalized, n))
                    return Mathf.Infinity;
            }
            return t;
        }

        public float IntersectWithFace(FaceGeometry face_geom, out GeomCastHit hitInfo)
        {
            var t = IntersectWithFace(face_geom);
            hitInfo = default(GeomCastHit);
            hitInfo.w_point = PointIntersection(t);
            var velocity = VelocityIntersection(t);
            var plane_normal = (Vector3) face_geom.GetLocalPlane().normal;
            // The normal is flipped to oppose the arrival velocity, so it points toward the side
            // the arc came from.
            if (Vector3.Dot(plane_normal, velocity) > 0)
                plane_normal = -plane_normal;
            hitInfo.w_normal = plane_normal;
            hitInfo.hit_time = t;
            return t;
        }

        public bool IntersectWithXZPlane(out GeomCastHit hitInfo)
        {
            hitInfo = default(GeomCastHit);

            // A * t^2 + Vy * t + startPos_y = 0
            var a = A;
            var b = projectileVelocity.y;
            var c = startPos.y;
            var d = b * b - 4 * a * c;
            if (d > 0)
            {
                // With A negative this is the later root, where the arc comes down through y = 0.
                // x and z do not depend on A, and y is set to exactly 0.
                var t = (-b - Mathf.Sqrt(d)) / (2 * a);
                hitInfo.w_point = startPos + projectileVelocity * t;
                hitInfo.w_point.y = 0;
                hitInfo.w_normal = Vector3.up;
                hitInfo.hit_time = t;
                return true;
            }
            return false;
        }

        public FaceGeometry IntersectInsideBVHTree(Geometry.BVHAccess unsync_bvh_access, float arcDuration)
        {
            return IntersectInsideBVHTree(unsync_bvh_access._bvh_tree, arcDuration);
        }

        private FaceGeometry IntersectInsideBVHTree(BVH.BVH bvh_tree, float arcDuration)
        {
            // A lambda inside a struct cannot capture this, so a copy is captured. The callback
            // gives faces their exact hit parameter and BVH nodes their box-entry parameter.
            var parabola = this;
            return (FaceGeometry) bvh_tree.Locate(arcDuration,
                (node_base, _) => {
                    if (node_base is FaceGeometry)
                        return parabola.IntersectWithFace((FaceGeometry) node_base);
                    else if (node_base is BVH.BVHNode)
                        return parabola.IntersectWithBBox(ref node_base.bbox);
                    else
                        return Mathf.Infinity;
                });
        }

        public float IntersectWithTweakedPositions(Geometry geometry, float arcDuration, out GroupGeometry anim_ggeom)
        {
            anim_ggeom = null;
            var bvh_tree = T_Animation.FetchPositionTweakedTree(geometry);
            // Returns arcDuration rather than Infinity when nothing is found, matching the
            // caller's "< arcDuration" test; the reported group is the parent of the hit face's
            // group.
            if (bvh_tree == null)
                return arcDuration;
            FaceGeometry face_geom = IntersectInsideBVHTree(bvh_tree, arcDuration);
            if (face_geom == null)
                return arcDuration;
            anim_ggeom = face_geom.group_geom.parent;
            return IntersectWithFace(face_geom);
        }


        internal LineCastResult HitAlreadyAnimated(float t, GroupGeometry anim_ggeom, out GeomCastHit hitInfo)
        {
            hitInfo = default(GeomCastHit);
            hitInfo.hit_time = t;
            hitInfo.w_point = PointIntersection(t);
            // The normal here is the arc's direction of travel at t, not a surface normal.
            hitInfo.w_normal = VelocityIntersection(t).normalized;
            hitInfo.anim_ggeom = anim_ggeom;
            return LineCastResult.HitAnim;
        }
    }
}
}

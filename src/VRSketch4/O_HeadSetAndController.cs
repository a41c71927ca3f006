/*
 * Shows a remote player's headset or controller and moves it smoothly. Each new pose, from a model
 * load or an incoming update, becomes a target. Update calls UpdatePosition every frame; it blends
 * from the pose shown when the target arrived toward that target over one estimated update
 * interval. UpdatePosition then refreshes colour and fading, the body marker and vertical line,
 * and the subclass hand poses. Update also keeps an active teleport arc following the model's
 * movement.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;
using Time = BaroqueUI.Timed.Time;

namespace VRSketch4 {
    // base class used both for the headset and for the controllers
    public class O_HeadSetAndController : Overlay {
        public Renderer brighterColorRenderer;
        public Transform bodyAttach;    // for headset only: where to attach the vertical line
        public Renderer bodyRenderer;
        public Renderer vlineRenderer;

        public HeadSetUserName headSetUserName;    // headset only: the 3d text
        public TeleportArc teleportArc;            // controllers only: the arc for teleportation

        public Collider fadeOutCollider;            // headsets only
        public Material fadeOutMaterial;
        public MeshRenderer[] fadeOutButtons;


        // each headsets' and controllers' model moves smoothly by interpolating
        // in UpdatePosition()

        Vector3 source_position, current_position, target_position;
        Quaternion source_rotation, current_rotation, target_rotation;
        Vector3 source_scale, current_scale, target_scale;
        float source_brightness, current_brightness, target_brightness;
        Color player_color = Color.clear;

        /// <summary>
        /// source_time marks when the current blend began; zero seconds means no pose has been
        /// shown yet, so the next UpdatePosition jumps straight to the target.
        /// estimated_unit_frame_time is the expected gap between updates: 1/20 s after a model
        /// load, 1/10 s from incoming updates.
        /// </summary>
        Time source_time;
        Time estimated_frame_end;
        float estimated_unit_frame_time;

        internal bool hide_vline;

        // -------------------------------------------------------------------

        public void RecursivelyColorize(Color player_color)
        {
            // renderer.materials returns per-renderer material instances, so only this object's
            // materials are recoloured.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
            {
                foreach (Material material in renderer.materials)
                {
                    if (material == null)
                        continue;
                    if (material.HasProperty("_Color"))
                        material.color = player_color.CustomizeAlpha(material.color.a);

                    if (material.HasProperty("g_vOutlineColor"))
                        material.SetColor("g_vOutlineColor", player_color);
                    // The masked outline uses the player colour multiplied by 0.831, which scales
                    // its alpha too.
                    if (material.HasProperty("g_vMaskedOutlineColor"))
                        material.SetColor("g_vMaskedOutlineColor", player_color * 0.831f);
                }
            }
        }


        protected virtual void OnEnable() {
        }

        protected virtual void OnDisable()
        {
            // Clearing the blend start makes the first pose after re-enabling snap into place
            // rather than blend from a stale pose.
            source_time.seconds = 0;
        }

        // -------------------------------------------------------------------

        private void SetTargetPosition(Vector3 position, Quaternion rotation,
                                       Vector3 scale, float brightness=0f)
        {
            target_position = position;
            target_rotation = rotation;
            target_scale = scale;
            target_brightness = brightness;

            // Blending restarts from whatever pose is displayed now; the start time is reset only
            // when a pose has already been shown.
            source_position = current_position;
            source_rotation = current_rotation;
            source_scale = current_scale;
            source_brightness = current_brightness;
            if (source_time.seconds > 0)
                source_time = Timed.time;

            UpdatePosition();
        }

        private void UpdatePosition()
        {
            // The current frame's end is estimated as now plus the last frame's duration, capped
            // at one update interval, and estimated_frame_end never moves backwards.
            Time estimated_now = Timed.time + Mathf.Min(UnityEngine.Time.deltaTime, estimated_unit_frame_time);
            estimated_frame_end = Time.Max(estimated_frame_end, estimated_now);

            // Example: with a 0.1 s interval, a blend started at 10.00 and an estimated frame end
            // of 10.06, the fraction is 0.6; it keeps growing past 1 until the next target
            // arrives.
            float fraction_time = (estimated_frame_end - source_time) / estimated_unit_frame_time;
            if (source_time.seconds == 0)
            {
                // first positioning
                source_time = Timed.time;
                fraction_time = 1;
            }

            UnityEngine.Debug.Assert(fraction_time >= 0);

            // Vector3.Lerp, Quaternion.Slerp and Mathf.Lerp clamp the fraction to 0..1, so after
            // one interval the object rests at its target.
            current_position = Vector3.Lerp(source_position, target_position, fraction_time);
            current_rotation = Quaternion.Slerp(source_rotation, target_rotation, fraction_time);
            current_scale = Vector3.Lerp(source_scale, target_scale, fraction_time);
            current_brightness = Mathf.Lerp(source_brightness, target_brightness, fraction_time);
            

            Transform tr = transform;
            tr.localPosition = current_position;
            tr.localRotation = current_rotation;
            tr.localScale = current_scale;

            float extra_alpha;
            SetBrighterColor(current_brightness, out extra_alpha);

           UpdateBodyPosition(current_rotation, extra_alpha);

            UpdateHandPoses(fraction_time);
        }

        protected virtual void UpdateHandPoses(float fraction_time)
        {
        }

        internal void UpdateBodyPosition(Quaternion current_rotation, float extra_alpha=1f)
        {
            if (bodyAttach != null)
            {
                // Cancels this object's local rotation at the attachment point, so the body marker
                // keeps the orientation of the object's parent.
                bodyAttach.localRotation = Quaternion.Inverse(current_rotation);

                Color bodyColor = bodyRenderer.material.color;
                float local_scale = bodyAttach.lossyScale.y;
                // The body fades as the object grows: a world y-scale of 1 gives alpha 1, 2 gives
                // 0.5, and 3 or more gives 0, then multiplied by the fade alpha.
                bodyColor.a = Mathf.Clamp01(1.5f - local_scale * 0.5f) * extra_alpha;
                bodyRenderer.material.color = bodyColor;

                float distance_to_head = Vector3.Distance(bodyAttach.position, Baroque.GetHeadTransform().position);
                // A rough apparent size, e.g. scale 1 at 39 units from the viewer gives 1/40 =
                // 0.025.
                float estimated_angularsize = local_scale / (distance_to_head + 1);

                if (estimated_angularsize < 0.05f && !hide_vline)
                {
                    // The line appears only while the object looks small and grows more opaque as
                    // it shrinks; a size of 0.025 gives alpha 0.5.
                    float alpha = 1 - estimated_angularsize / 0.05f;
                    // The two-point line mesh, from the origin one unit up, is built once and kept
                    // on the MeshFilter.
                    if (vlineRenderer.GetComponent<MeshFilter>().sharedMesh == null)
                    {
                        var ls = new Mesh();
                        ls.SetVertices(new List<Vector3>() { Vector3.zero, new Vector3(0, 1, 0) });
                        ls.SetIndices(new int[] { 0, 1 }, MeshTopology.Lines, 0);
                        vlineRenderer.GetComponent<MeshFilter>().sharedMesh = ls;
                    }

                    Material m = vlineRenderer.material;
                    m.SetFloat("_Alpha", alpha);
                    // Dividing by this object's world y-scale counteracts that scale in the line's
                    // length.
                    vlineRenderer.transform.localScale = Vector3.one * (500 / transform.lossyScale.y);

                    vlineRenderer.gameObject.SetActive(true);
                }
                else
                    vlineRenderer.gameObject.SetActive(false);
            }
        }


        private void Update()
        {
            UpdatePosition();

            if (teleportArc != null)
            {
                // While the arc has not timed out, it follows the model. movement holds the
                // model's world-to-local matrix from the previous frame, so multiplying by the
                // current local-to-world gives the model's change since then. That change is
                // applied to every arc parameter before the new inverse is stored.
                if (teleportArc.time_out > Timed.time)
                {
                    Transform local_model_transform = SceneLoader.Get<Model>().transform;
                    Matrix4x4 transform = local_model_transform.localToWorldMatrix * teleportArc.movement;
                    teleportArc.movement = local_model_transform.worldToLocalMatrix;
                    teleportArc.startPos = transform.MultiplyPoint(teleportArc.startPos);
                    teleportArc.projectileVelocity = transform.MultiplyVector(teleportArc.projectileVelocity);

                    float local_scale = transform.lossyScale.y;
                    teleportArc.initial_beam_thickness *= local_scale;
                    teleportArc.final_beam_thickness *= local_scale;
                    teleportArc.current_half_gravity = transform.MultiplyVector(teleportArc.current_half_gravity);
                    if (teleportArc.floor_point.HasValue)
                        teleportArc.floor_point = transform.MultiplyPoint(teleportArc.floor_point.Value);

                    teleportArc.DrawArc();
                }
                else
                    teleportArc.Hide();
            }
        }



        // ModelPosition
        internal override void SerializeOverlay(ISerialization ser)
        {
            // Writing is not supported for this type; every call throws.
            throw new InvalidOperationException();
        }

        // ModelPosition
        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            // Reads a position and then a rotation; the clear player colour makes SetBrighterColor
            // keep the material's own colour.
            Vector3 p = deser.NextVector3();
            Quaternion q = deser.NextQuaternion();

            estimated_unit_frame_time = 1f / 20.0f;
            player_color = Color.clear;

            SetTargetPosition(p, q, scale);
        }

        internal void UpdateFromCloud(Vector3 p, Quaternion q, Vector3 scale, Color player_color,
                                      float brighter_color)
        {
            estimated_unit_frame_time = 1f / 10.0f;
            this.player_color = player_color;
            SetTargetPosition(p, q, scale, brighter_color);
        }

        internal void UpdateFromCloud(Vector3 p, Quaternion q, Vector3 scale)
        {
            UpdateFromCloud(p, q, scale, Color.clear, 0f);
        }

        internal void SetUserName(string username)
        {
            if (headSetUserName != null)
                headSetUserName.SetUserName(username);
        }

        private void SetBrighterColor(float brighter_color, out float extra_alpha)
        {
            extra_alpha = 1f;
            if (brighterColorRenderer != null)
            {
                // setup own materials if not already done (copies)

                if (own_opaque_mat == null)
                {
                    // renderer.material is fetched once, so later colour changes go to this
                    // renderer's own copy; the fade copy is made only when a fade collider exists.
                    own_opaque_mat = brighterColorRenderer.material;
                    if (fadeOutCollider != null)
                    {
                        UnityEngine.Debug.Assert(fadeOutMaterial != null);
                        own_fadeout_mat = new Material(fadeOutMaterial);
                    }
                }

                Color shown_color;
                // Brightness moves toward white by its square root: a value of 0.25 gives a
                // halfway blend.
                if (player_color != Color.clear)
                    shown_color = Color.Lerp(player_color, Color.white, Mathf.Pow(brighter_color, .5f));
                else
                    shown_color = own_opaque_mat.color;

                Material mat;
                if (fadeOutCollider != null)
                {
                    Vector3 head_position = Baroque.GetHeadTransform().position;
                    Vector3 closest_point = fadeOutCollider.ClosestPoint(head_position);
                    float dist = Vector3.Distance(head_position, closest_point);
                    float distmin = .12f;
                    float distmax = distmin + .11f * transform.lossyScale.y;   // lossy scale = ~1.45
                    // Example: at the commented scale of 1.45, distmax is about 0.28; a head
                    // distance of 0.2 gives frac and alpha of about 0.5, under 0.12 alpha is 0,
                    // and beyond distmax it is 1.
                    float frac = (dist - distmin) / (distmax - distmin);
                    extra_alpha = Mathf.SmoothStep(0, 1, frac);
                }

                shown_color.a = extra_alpha;

                if (fadeOutButtons != null)
                {
                    // Buttons are hidden once alpha drops to 0.85 or below.
                    foreach (MeshRenderer r in fadeOutButtons)
                        r.enabled = extra_alpha > 0.85f;
                }

                // Without a fade collider extra_alpha stays 1, so the opaque copy is chosen and
                // the fade material is never needed.
                mat = extra_alpha < .999f ? own_fadeout_mat : own_opaque_mat;
                mat.color = shown_color;
                brighterColorRenderer.material = mat;
            }
        }


        Material own_opaque_mat;
        Material own_fadeout_mat;
    }
}

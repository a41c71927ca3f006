using System.Collections;
using UnityEngine;

namespace VRSketch4
{
    public class VRSketchVersion : MonoBehaviour
    {
        private void Start()
        {
            this.GetComponent<UnityEngine.UI.Text>().text = NetworkConn.VRSKETCH_VERSION;
        }
    }
    public class VSM_VRSketch : MonoBehaviour
    {
        /// <summary>
        /// Incr means a pass is running and nothing newer is pending. IncrInvalid means the model
        /// moved, so a new pass starts when the current one ends. Full means one full recompute on
        /// the next call.
        /// </summary>
        enum Recompute { No, Incr, IncrInvalid, Full }
        Recompute recompute = Recompute.No;

        IEnumerator _recomputer;

        static global::ShadowVSM shadowvsm { get { return SceneLoader.Get<global::ShadowVSM>(); } }

        // This saves the position/orientation/scale of the model at the time of doing a recomputation,
        // and then only moves it if it has moved "far" from that position.
        //
        // The point is twofold: the 2nd recomputation is needed to clear up any remaining black edge
        // after the 1st, and doing it more than needed is wasteful.
        readonly ShadowCamPosition render_pos = new ShadowCamPosition();
        readonly ShadowCamPosition display_pos = new ShadowCamPosition();


        private IEnumerator Start()
        {
            RenderSettings.ambientSkyColor = new Color(0.424f, 0.454f, 0.518f, 1.0f);
            yield return new WaitForSeconds(1);
            RecomputeFull();
        }

        /// <summary>
        /// This runs on each controller update while registered. Full completes in one call. An
        /// incremental pass advances one MoveNext step per call, so it spans several frames.
        /// </summary>
        private void VSMShadowing(BaroqueUI.Controller[] controllers)
        {
            switch (recompute)
            {
                case Recompute.Incr:
                case Recompute.IncrInvalid:
                    if (_recomputer == null)
                    {
                        // Starting a pass turns IncrInvalid into Incr. A move during the pass sets
                        // IncrInvalid again, and the pass is then repeated after it finishes.
                        recompute = Recompute.Incr;
                        render_pos.Capture();
                        _recomputer = shadowvsm.UpdateShadowsIncrementalCascade();
                    }
                    // Every step renders from the position captured at the start of the pass, so
                    // all steps of one pass share one camera.
                    render_pos.SetCameraPos();
                    if (!_recomputer.MoveNext())
                    {
                        _recomputer = null;
                        // If a move arrived during the pass, recompute stays IncrInvalid and the
                        // next call starts a new pass.
                        if (recompute == Recompute.Incr)
                            recompute = Recompute.No;
                        // The displayed camera switches only when a pass completes, so the shown
                        // shadows always match a finished render.
                        display_pos.CopyFrom(render_pos);
                    }
                    break;

                case Recompute.Full:
                    recompute = Recompute.No;
                    render_pos.Capture();
                    render_pos.SetCameraPos();
                    shadowvsm.UpdateShadowsFull();
                    display_pos.CopyFrom(render_pos);
                    break;
            }

            // Every call ends with the camera at the last completed render position, which may
            // differ from render_pos during a pass.
            display_pos.SetCameraPos();
        }

        /// <summary>
        /// This must be recomputed when model is scaled, display mode is changed or an Undo/Redo
        /// is performed, but it DOESN'T have to be performed on rotations and translations only.
        /// The exception is scaling: you have to reload the volume image when the scaling changes,
        /// not because of the scale the ModelProjLight knows about but because the relative scale
        /// with the shadowcam changes.
        /// </summary>
        public void RecomputeFull()
        {
            // Full replaces any pending incremental state.
            recompute = Recompute.Full;
            BaroqueUI.ControllersUpdateEvent ccd = null;
            // When shadows are disabled, ccd stays null and VSMShadowing is not passed to
            // SetUpdateEvent.
            if (VRSketch4.Dialog.SettingsOptions.ShadowsAreEnabled())
                ccd = new BaroqueUI.ControllersUpdateEvent(VSMShadowing);

            SceneLoader.Get<ToolSelectionUI>().SetUpdateEvent(
                    ToolSelectionUI.UpdateEventNum.VSMSHADOWING, ccd);
        }

        /// <summary>
        /// This must be recomputed when the model is moved in any way.
        /// </summary>
        public void RecomputeIncremental()
        {
            // A pending Full is kept, because it covers an incremental pass. IncrInvalid is
            // already the pending state.
            if (recompute == Recompute.No || recompute == Recompute.Incr)
                recompute = Recompute.IncrInvalid;
        }

        /// <summary>
        /// To call when the model is moved around but it doesn't have to be necessarily recomputed.
        /// </summary>
        public void RecomputeIncrementalIfFar()
        {
            // render_pos is the position of the last started pass, so "far" is measured from what
            // was last rendered.
            if (render_pos.MovedFar())
                RecomputeIncremental();
        }


        class ShadowCamPosition
        {
            /// <summary>
            /// This is the point at height 1.5 on which a captured shadow camera is centred.
            /// </summary>
            static readonly Vector3 ORIGIN = new Vector3(0, 1.5f, 0);

            Vector3 model_center = Vector3.zero;
            Quaternion model_orientation = Quaternion.identity;
            float model_scale = 1f;

            internal void Capture()
            {
                Transform tr = SceneLoader.Get<Model>().transform;
                Transform ligtr = SceneLoader.Get<Model>().sun_light_transform;

                // The position is stored in model-local terms, so SetCameraPos follows later moves
                // of the model.
                model_center = tr.InverseTransformPoint(ORIGIN);
                model_orientation = Quaternion.Inverse(tr.rotation) * ligtr.rotation;
                // Only the y scale is used. For example, localScale.y 2 gives model_scale 0.5, so
                // SetCameraPos passes scale 1 until the model is rescaled.
                model_scale = 1f / tr.localScale.y;
            }

            internal void SetCameraPos()
            {
                Transform tr = SceneLoader.Get<Model>().transform;
                Vector3 position = tr.TransformPoint(model_center);
                Quaternion orientation = tr.rotation * model_orientation;
                float scale = tr.localScale.y * model_scale;
                shadowvsm.SetShadowCameraPosition(position, orientation, scale);
            }

            internal void CopyFrom(ShadowCamPosition src)
            {
                model_center = src.model_center;
                model_orientation = src.model_orientation;
                model_scale = src.model_scale;
            }

            internal bool MovedFar()
            {
                Transform tr = SceneLoader.Get<Model>().transform;
                Transform ligtr = SceneLoader.Get<Model>().sun_light_transform;
                Vector3 position = tr.TransformPoint(model_center);
                Quaternion orientation = tr.rotation * model_orientation;
                float scale = tr.localScale.y * model_scale;
                // Far means the centre is more than 1.5 units from ORIGIN, or the relative scale
                // is outside [1/1.5, 1.5], or the angle is over 3.5 degrees. For example, a model
                // rescaled from 2 to 3.2 gives 1.6.
                return Vector3.Distance(position, ORIGIN) > 1.5f
                  || scale > 1.5f
                  || scale < 1f / 1.5f
                  || Quaternion.Angle(orientation, ligtr.rotation) > 3.5f;
            }
        }
    }

    [System.Serializable]
    public class PositionCapture
    {
        public Vector3 head_position, head_rotation;
        public Vector3 model_position, model_rotation, model_scale;
    }

    public class WaitAnimation : MonoBehaviour
    {
        public GameObject waitPrefab;
        public BaroqueUI.Timed.Time start_wait_animation = BaroqueUI.Timed.Time.Zero;
        StatEvent wait_anim_stat_event;
        class WaitModel
        {
            internal Transform tr;
            internal bool kill;
        }
        WaitModel[] wait_models = new WaitModel[0];
        Material wait_material;

        public void StartWaitAnimation(bool record_stat_event)
        {
            // A non-zero start time marks the animation as running. HideWaitAnimation resets it to
            // Zero, and Update tests seconds > 0.
            start_wait_animation = BaroqueUI.Timed.time;

            gameObject.SetActive(true);

            if (record_stat_event)
                wait_anim_stat_event.Rearm();
            else
                wait_anim_stat_event.TurnOff();
        }

        public void HideWaitAnimation()
        {
            start_wait_animation = BaroqueUI.Timed.Time.Zero;
        }

        void Update()
        {
            // Every existing model is marked for destruction. The loop below clears the mark for
            // ready controllers while the animation runs, so the rest are destroyed at the end of
            // Update.
            foreach (WaitModel wm in wait_models)
                wm.kill = wm.tr != null;

            if (start_wait_animation.seconds > 0)
            {
                foreach (BaroqueUI.Controller ctrl in BaroqueUI.Baroque.GetControllers())
                {
                    if (!ctrl.isReady)
                        continue;
                    WaitModel wm = ctrl.GetAdditionalData<WaitModel>(ref wait_models);
                    if (wm.tr == null)
                    {
                        wm.tr = Instantiate(waitPrefab.transform, ctrl.transform);
                        wm.tr.localScale = new Vector3(2.55f, 2.55f, 1f);
                        Renderer r = wm.tr.GetComponentInChildren<MeshRenderer>();
                        // One material, copied from the prefab's, is shared by all wait models.
                        // The fade then reaches all of them without altering the prefab's
                        // material.
                        if (wait_material == null)
                            wait_material = new Material(r.sharedMaterial);
                        r.sharedMaterial = wait_material;
                    }
                    Vector3 pos = Vector3.zero;
                    switch (ctrl.controllerModel)
                    {
                        case BaroqueUI.Controller.Model.HTCVive:
                            pos = new Vector3(0f, 0.01f, -0.05f);
                            break;
                        case BaroqueUI.Controller.Model.OculusTouch:
                            pos = new Vector3(0f, 0.005f, 0f);
                            break;
                        case BaroqueUI.Controller.Model.Knuckles:
                            pos = ctrl.hotspot.localPosition;
                            pos.y += 0.0362f;   // !!! this shifts to the top of the knuckles' diamond !!!
                            break;
                    }
                    wm.tr.localPosition = pos;
                    wm.tr.localRotation = Quaternion.Euler(90f, 0f,
                                              BaroqueUI.Timed.time.MultiplyModulo(-270f, 360f));
                    wm.kill = false;
                }

                if (wait_material != null)
                {
                    // alpha is (2t)^2, capped. For example, t = 0.25 s gives 0.25, and the 0.85
                    // cap is reached at about t = 0.46 s.
                    float alpha = BaroqueUI.Timed.time - start_wait_animation;
                    alpha *= 2f;    // after 1/2 second, it caps at 85% alpha
                    alpha *= alpha;
                    if (alpha > 0.85f)
                        alpha = 0.85f;
                    wait_material.color = new Color(0, 0, 0, alpha);
                }
            }
            else
            {
                // An inactive object gets no more Update calls until StartWaitAnimation
                // reactivates it. The destruction loop below still runs in this call and removes
                // every model.
                gameObject.SetActive(false);

                wait_anim_stat_event.Fire("wait animation");
            }

            // delay killing after hiding, for the unlikely event we hid the wait_animation just after
            // having created the wait_model
            foreach (WaitModel wm in wait_models)
                if (wm.kill)
                {
                    Destroy(wm.tr.gameObject);
                    wm.tr = null;
                }
        }
    }

    public class TestingPerformance :   MonoBehaviour { }
}

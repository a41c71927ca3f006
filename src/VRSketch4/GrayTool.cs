/*
 * Drives one tool icon in a tool-selection menu, including the tools nested under another through
 * submenuFrom chains. Activation shows top-level tools and hides nested ones unless the show-all
 * option is on. Selecting a top-level tool schedules every tool in its chain to appear, each one
 * later the deeper it is. PotentiallyShow then grows a connecting cylinder from the parent tool
 * and finally activates the tool. Selecting a nested tool shows its whole tree at once. The tool's
 * pointer prefab is cloned lazily and parked under a shared inactive container. Serialization
 * stores the local transform.
 */
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4 {

    public class GrayTool : Overlay {

        public Vector3 tool_xyz { get; set; }

        public Vector3 original_xyz { get; set; }

        public float original_size { get; set; }

        public O_Pointer toolPrefab;
        public string toolName;
        public Color textHintColor;
        public GrayTool submenuFrom;    // only if it's a tool that appears in the submenu menu
        public float tweakVerticalPosition;
        public bool noExtension;        // for fake GrayTools only: connecting line
        public bool toolNameAlternatePosition;

        internal bool dont_readd_to_menu_options;
        internal bool fully_hidden;             // completely hidden

        public delegate void ExecuteCmdDelegate(Controller ctrl);
        public ExecuteCmdDelegate executeCmd;
        public delegate void ActivateDelegate();
        public ActivateDelegate onActivate;
        public delegate void SelectMatDelegate(bool selected);
        public SelectMatDelegate onSelectMat;

        const float INITIAL_DELAY = 0.2f;       // in seconds
        const float EXTENSION = 0.1f;           // in seconds
        /// <summary>
        /// Zero means nothing is scheduled; otherwise it is the time at which PotentiallyShow fully
        /// shows this tool.
        /// </summary>
        Timed.Time time_full_extension;
        /// <summary>
        /// Fraction 0..1 of the connecting line last applied by SetExtension.
        /// </summary>
        float current_extension = 0;
        /// <summary>
        /// Records whether the tool was fully extended at its last activation, so EnsureSelected
        /// with again=true reopens it without delay.
        /// </summary>
        bool has_prev_extension;
        bool toolPrefabInstantiated = false;

        static bool ShowAllTools
        {
            get { return Dialog.SettingsOptions.GetShowAllToolsOption(); }
        }

        public void ToolBoxActivate()
        {
            // Read before SetExtension(0) below resets current_extension.
            has_prev_extension = current_extension == 1;
            time_full_extension = Timed.Time.Zero;

            // Nested tools start hidden unless the show-all setting is on, and fully_hidden
            // overrides both cases.
            bool activate = (submenuFrom == null || ShowAllTools) && !fully_hidden;
            gameObject.SetActive(activate);

            if (toolPrefab == null)
                UpdateMaterialColor(false);
            SetExtension(0);
        }

        public void ToolBoxDeactivate()
        {
            time_full_extension = Timed.Time.Zero;
            gameObject.SetActive(false);
            SetExtension(0);
        }

        /// <summary>
        /// Walks the submenuFrom chain to its root and counts the hops: tool → A → Base returns
        /// Base with distance 2. The chain must end at a tool whose submenuFrom is null.
        /// </summary>
        public GrayTool SubMenuBase(out int distance)
        {
            GrayTool result = this;
            distance = 0;
            while (result.submenuFrom != null) {
                result = result.submenuFrom;
                ++distance;
            }
            return result;
        }

        public GrayTool SubMenuBase()
        {
            int distance;
            return SubMenuBase(out distance);
        }

        const float EXTENSION_MIN = 0.3f;
        const float EXTENSION_MAX = 0.7f;

        public void EnsureSelected(List<GrayTool> all_tools, bool again)
        {
            int distance;
            GrayTool base_submenu = SubMenuBase(out distance);
            // The selected tool is nested: every nested tool under the same root is shown fully
            // extended at once. A tool with a prefab is hidden if it is the selected one; other
            // tools are recoloured, with only the selected one shown as selected.
            if (distance > 0) {
                foreach (GrayTool other in all_tools) {
                    if (other.submenuFrom != null &&
                            other.SubMenuBase() == base_submenu) {
                        if (other.toolPrefab != null) {
                            other.gameObject.SetActive(other != this);
                        }
                        else {
                            other.UpdateMaterialColor(other == this);
                            other.gameObject.SetActive(true);
                        }
                        other.SetExtension(1);
                    }
                }
            }
            else {
                // The selected tool is top-level: it hides itself if it has a prefab, and every
                // tool nested under it is scheduled.
                if (toolPrefab != null)
                    gameObject.SetActive(false);
                foreach (GrayTool other in all_tools) {
                    if (other.submenuFrom != null &&
                            other.SubMenuBase(out distance) == base_submenu) {
                        if ((again && other.has_prev_extension) || ShowAllTools) {
                            // Shown immediately when it was extended last time and again is set,
                            // or when show-all is on.
                            other.time_full_extension = Timed.time;
                            other.PotentiallyShow();
                        }
                        else
                            other.time_full_extension = Timed.time + INITIAL_DELAY + distance * EXTENSION;
                    }
                }
            }
        }

        public static void UpdateMaterialColorOnTopLevelTools(List<GrayTool> all_tools, GrayTool selected)
        {
            // Only top-level tools without a prefab are recoloured; nested and prefab tools are
            // left as they are.
            foreach (var tool in all_tools)
                if (tool.submenuFrom == null && tool.toolPrefab == null)
                    tool.UpdateMaterialColor(tool == selected);
        }

        void UpdateMaterialColor(bool selected)
        {
            // A registered onSelectMat callback replaces the default grayed-out materials.
            if (onSelectMat != null)
                onSelectMat(selected);
            else
                ColorizePointer.SetGrayedOutMaterials(gameObject, !selected);
        }

        public void PotentiallyShow()
        {
            // dt is the time left until full display. Within the last 0.1 s the line grows
            // linearly, so dt 0.05 gives fraction 0.5. At dt ≤ 0 the tool becomes active and the
            // schedule is cleared. The line is drawn before the tool itself is activated.
            if (time_full_extension.seconds > 0) {
                float dt = time_full_extension - Timed.time;
                if (dt <= 0) {
                    SetExtension(1);
                    UpdateMaterialColor(false);
                    gameObject.SetActive(true);
                    time_full_extension = Timed.Time.Zero;
                }
                else if (dt < EXTENSION)
                    SetExtension(1 - dt / EXTENSION);
            }
        }

        Transform extension_tr;

        void SetExtension(float fraction)
        {
            // No work when the fraction is unchanged or the tool has no connecting line.
            if (fraction == current_extension || noExtension)
                return;
            // Fractions of 0.3 or less remove the line. Above that, the cylinder runs from 30% of
            // the way from parent to tool up to min(fraction, 0.7): fraction 0.5 spans 0.3 to 0.5.
            // submenuFrom must be set on this branch.
            if (fraction > EXTENSION_MIN) {
                if (extension_tr == null) {
                    ToolSelectionUI tsui = GetComponentInParent<ToolSelectionUI>();
                    // The line is parented to the ToolSelectionUI, not to this tool, so
                    // deactivating the tool does not hide it; it has to be removed through
                    // SetExtension(0).
                    GameObject tmp = Instantiate(tsui.grayToolConnectingLine,
                                                 tsui.transform);
                    extension_tr = tmp.transform;
                    Debug.Assert(extension_tr != null);
                }
                Vector3 p_bottom = submenuFrom.transform.localPosition;
                Vector3 p_top = transform.localPosition;
                Vector3 p1 = p_bottom + (p_top - p_bottom) * EXTENSION_MIN;
                Vector3 p2 = p_bottom + (p_top - p_bottom) * Mathf.Min(fraction, EXTENSION_MAX);
                O_Cylinder.AdjustCylinderTransform(extension_tr, p1, p2, 0.005f, false);
            }
            else {
                if (extension_tr != null) {
                    // DestroyImmediate removes the line within the same frame, before the
                    // reference is cleared.
                    DestroyImmediate(extension_tr.gameObject);
                    extension_tr = null;
                }
            }
            // Stored even when no line exists, so the next call with the same value returns early.
            current_extension = fraction;
        }

        public void DestroyGrayTool()
        {
            SetExtension(0);
            Destroy(gameObject);
        }

        /// <summary>
        /// Removes the connecting line, which is not a child of this object and would otherwise
        /// outlive it.
        /// </summary>
        void OnDestroy()
        {
            SetExtension(0);
        }

        void OnEnable()
        {
            if (onActivate != null)
                onActivate();
        }

        // ------------------------------------------------------------

        static GameObject _prefabinstance_container;
        /// <summary>
        /// Parenting under an inactive container, created once, keeps the object inactive in the
        /// hierarchy while leaving its own active flag as it is.
        /// </summary>
        public static void Prefabify(GameObject go)
        {
            if (!_prefabinstance_container) {
                _prefabinstance_container = new GameObject("Prefabify");
                _prefabinstance_container.SetActive(false);
            }
            go.transform.parent = _prefabinstance_container.transform;
        }

        public O_Pointer GetToolPrefabInstance()
        {
            if (!toolPrefabInstantiated) {
                // Overwrites the field with the clone, so every later call returns that same clone
                // instead of the original asset.
                toolPrefab = Instantiate(toolPrefab);
                Prefabify(toolPrefab.gameObject);
                toolPrefabInstantiated = true;
            }
            return toolPrefab;
        }

        // ------------------------------------------------------------

        internal override void SerializeOverlay(ISerialization ser)
        {
            SerializeOverlayAt(transform, ser);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            // Reads local position, then rotation, from the stream in that order; scale comes from
            // the caller rather than from the stream.
            transform.localPosition = deser.NextVector3();
            transform.localRotation = deser.NextQuaternion();
            transform.localScale = scale;
        }
    }
}

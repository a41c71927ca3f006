/*
 * Drives the toolbox. Pressing the touchpad on a controller deactivates the live tools and shows a
 * curved row of gray tool icons that either follows the hand or stays fixed in space, depending on
 * a setting. Dragging highlights the nearest icon, and releasing either assigns that icon's tool
 * to the controller or runs its command, then reactivates the tools. Each controller's choice is
 * held in a ToolController that GetToolController creates on first use. Per-frame controller
 * updates go to a fixed table of registered handlers, and a menu click opens the tool popup menu.
 * Icons are bent onto a 0.5 m cylinder by GetCurvingEffect, and their Standard materials are
 * replaced by copies that use the custom shader.
 */
using BaroqueUI;
using static BaroqueUI.Timed;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.Dialog;
using UnityEngine.UI;

namespace VRSketch4
{
    public class ToolSelectionUI : MonoBehaviour
    {
        public GameObject textHint;
        public Shader customShader;
        public GameObject grayToolConnectingLine;
        public PopupMenu popupMenuPrefab;


        /// <summary>
        /// False while the toolbox is open and after startup deactivation; ActivateTools and
        /// DeactivateTools act only on a change of this flag.
        /// </summary>
        public bool tools_activated { get; private set; }
        public bool any_editing_tool { get; private set; }
        Model model;
        GrayTool[] grayedTools;
        /// <summary>
        /// Null while the toolbox is hidden. While it is shown, the first grayedTools.Length
        /// entries are the top-level icons in the same order, followed by submenu icons that tools
        /// add, so an index below grayedTools.Length is a tool slot and any higher index is a
        /// command icon.
        /// </summary>
        List<GrayTool> menuOptions;
        BaroqueUI.ConsoleViewer consoleViewer;

        /// <summary>
        /// Backing array for Controller.GetAdditionalData, while tool_controllers lists every entry
        /// that has been initialized.
        /// </summary>
        ToolController[] ctrl_info;
        List<ToolController> tool_controllers;
        Transform cursor_transform;
        /// <summary>
        /// Index into menuOptions of the highlighted icon, or null when nothing is highlighted.
        /// </summary>
        int? selected_menu_option;
        /// <summary>
        /// Cursor position across the toolbox surface in toolbox-scale units, reset to (0, -0.07)
        /// on every press.
        /// </summary>
        Vector2 shift;
        Vector3 previousControllerPos;

        bool toolbox_fixed_in_space;
        Timed.Time toolbox_initial_time;
        const float CURVING_EFFECT = 0.5f;

        /// <summary>
        /// Handler slots for controller updates, invoked in enum order on each update; _COUNT only
        /// sizes the array.
        /// </summary>
        public enum UpdateEventNum
        {
            SCALERROTATER, POPUPDLGTOOL, TOOL, QUESTHANDS, TEXTONCTRL,
            DRAGCAMERA, SECTIONPLANE, TEXTNOTES, SERIALIZE, VSMSHADOWING,
            _COUNT
        };
        public static readonly UpdateEventNum[] _UE_SUSPEND = new UpdateEventNum[] {
            UpdateEventNum.SCALERROTATER, UpdateEventNum.TOOL, UpdateEventNum.TEXTNOTES
        };
        ControllersUpdateEvent[] _update_events = new ControllersUpdateEvent[(int)UpdateEventNum._COUNT];

        public ControllersUpdateEvent GetUpdateEvent(UpdateEventNum num)
        {
            return _update_events[(int)num];
        }
        /// <summary>
        /// Replaces whatever handler held the slot; passing null empties it.
        /// </summary>
        public void SetUpdateEvent(UpdateEventNum num, ControllersUpdateEvent ev)
        {
            _update_events[(int)num] = ev;
        }


        void Start()
        {
            SceneLoader.Get<PointCloudStarter>().AddGrayTool(this);
            model = SceneLoader.Get<Model>();
            // Child order fixes the tool slot indices used by every ToolController, and slot 0 is
            // the fallback that ChooseTeleportToolInsteadOfEditingTool and FindDefaultTool use.
            grayedTools = GetComponentsInChildren<GrayTool>();
            foreach (GrayTool grayedTool in grayedTools)
                AdjustGrayTool(grayedTool);
            ctrl_info = null;
            tool_controllers = new List<ToolController>();

            var gt = Controller.GlobalTracker(this);
            gt.onTouchPressDown += Gt_onToolBoxDown;
            gt.onTouchPressDrag += Gt_onToolBoxDrag;
            gt.onTouchPressUp += Gt_onToolBoxUp;
            gt.onControllersUpdate += Gt_onControllersUpdate;
            gt.onMenuClick += Gt_onMenuClick;

            // At this point menuOptions is still null, so this only deactivates the top-level
            // icons and hides the hint.
            HideGrayedTools();

            consoleViewer = FindObjectOfType<ConsoleViewer>();
            if (consoleViewer != null)
                consoleViewer.gameObject.SetActive(false);  // default
        }

        private void Gt_onMenuClick(Controller controller)
        {
            // The menu button does nothing while the toolbox is open or controller updates are
            // suspended, and an open temporary dialog is closed instead of opening the menu.
            if (tools_activated && !ToolBase.ControllersUpdateWasSuspended())
            {
                if (PopupDialog.CloseExistingTemporaryDialog())
                    return;

                ToolBase tool = ToolBase.GetToolBaseForController(controller);
                ToolPopupMenu.ActionMenuClick(controller, tool);
            }
        }

        private void Gt_onControllersUpdate(Controller[] controllers)
        {
            foreach (var ev in _update_events)
                if (ev != null)
                    ev(controllers);
        }

        /// <summary>
        /// Lets each current tool react as if the toolbox button were pressed before the tools go
        /// inactive, then drops all per-controller state.
        /// </summary>
        public void StartupDeactivate()
        {
            ToolCancel();
            if (ctrl_info != null)
                foreach (var ci in ctrl_info)
                {
                    if (ci.tool != null)
                        ci.tool.HandleClickToolBoxButton();
                }
            DeactivateTools();

            ctrl_info = null;
            tool_controllers.Clear();
        }

        public void StartupActivate()
        {
            ToolCancel();
            SceneLoader.Get<Selection>().Setup();
            ActivateTools();
        }

        /// <summary>
        /// When picking is not allowed, every controller is forced onto the default slot. After
        /// that, any_editing_tool is recomputed and controls the referential object (outside
        /// tutorials) and the console viewer; animations are stopped when an editing tool is
        /// present.
        /// </summary>
        void AdjustContextForTools()
        {
            int default_tool_index = FindDefaultTool();

            if (!model.allowed_actions[(int)Model.ACTION.PICK])
            {
                foreach (ToolController cinfo in tool_controllers)
                {
                    cinfo.SetSelectedTool(default_tool_index, grayedTools[default_tool_index].toolName);
                }
            }

            any_editing_tool = false;
            foreach (ToolController cinfo in tool_controllers)
                any_editing_tool |= cinfo.HasEditTool();

            model.referentialObject.SetActive(any_editing_tool && !model.tutorial);

            if (consoleViewer != null)
                consoleViewer.gameObject.SetActive(any_editing_tool);

            if (any_editing_tool)
                T_Animation.DeactivateAnimations(reset_animation_finder: true, model_was_updated: false);
        }

        /// <summary>
        /// With a tutorial tool set, this first makes sure each controller has a ToolController and
        /// then finds the slot whose prefab is that tool, with the last match winning. If picking
        /// is allowed, the tutorial tool is assigned once to all controllers and then cleared, so 0
        /// is returned. Otherwise its index is returned so that AdjustContextForTools keeps forcing
        /// it.
        /// </summary>
        int FindDefaultTool()
        {
            int default_tool_index = 0;
            if (model.tutorialTool != null)
            {
                foreach (var ctrl in Baroque.GetControllers())
                    GetToolController(ctrl);

                for (int i = 0; i < grayedTools.Length; i++)
                    if (grayedTools[i].toolPrefab == model.tutorialTool)
                        default_tool_index = i;

                if (model.allowed_actions[(int)Model.ACTION.PICK])
                {
                    foreach (ToolController cinfo in tool_controllers)
                    {
                        cinfo.SetSelectedTool(default_tool_index, grayedTools[default_tool_index].toolName);
                    }
                    model.tutorialTool = null;
                    default_tool_index = 0;
                }
            }
            return default_tool_index;
        }

        public void ChooseTeleportToolInsteadOfEditingTool()
        {
            // Only controllers with no tool or with an editing tool are moved to slot 0, and they
            // are activated right away; the rest keep their tool.
            foreach (ToolController cinfo in tool_controllers)
                if (cinfo.tool == null || cinfo.tool.IsEditTool())
                {
                    cinfo.SetSelectedTool(0, grayedTools[0].toolName);
                    cinfo.ActivateTool();
                }

            AdjustContextForTools();
        }

        /// <summary>
        /// Remembers the authored local position and bends its x and y onto the cylinder, because
        /// the conversion to Vector2 drops z. It also turns the icon to follow the curve. tool_xyz
        /// is the point used for cursor hit tests and includes the vertical tweak, while the
        /// visible position does not.
        /// </summary>
        void AdjustGrayTool(GrayTool grayedTool)
        {
            grayedTool.original_xyz = grayedTool.transform.localPosition;
            Quaternion imr;
            Vector2 position2 = grayedTool.original_xyz;
            Vector3 xyz = GetCurvingEffect(position2, out imr);
            Vector3 tool_xyz = xyz;
            tool_xyz.y += grayedTool.tweakVerticalPosition;
            grayedTool.tool_xyz = tool_xyz;
            grayedTool.transform.localPosition = xyz;
            grayedTool.transform.localRotation *= imr;
            ChangeMaterialsToCustomShader(grayedTool.gameObject);
        }

        /// <summary>
        /// Puts a purely visual copy of the icon inside the given gray tool: its Overlay and
        /// GrayTool components are removed so it neither serializes nor acts as a menu option, and
        /// it is centred at 72% scale.
        /// </summary>
        public static void AddSmallerIconInsideUndoRedo(GrayTool grayedTool, GameObject smallerIconPrefab)
        {
            var icon = Instantiate(smallerIconPrefab, grayedTool.transform);
            Component comp = icon.GetComponent<Overlay>();
            if (comp != null)
                Destroy(comp);
            comp = icon.GetComponent<GrayTool>();
            if (comp != null)
                Destroy(comp);
            icon.transform.localPosition = Vector3.zero;
            icon.transform.localScale *= 0.72f;
        }

        void FixedUpdate()
        {
            if (menuOptions != null)
                foreach (GrayTool grayedTool in menuOptions)   //loop through each gray tool in list
                    grayedTool.PotentiallyShow();     //show the individual GrayTools when model is colliding with them
        }


        public ToolBase GetTool(int index)
        {
            return grayedTools[index].GetComponent<ToolBase>();
        }

        public ToolBase GetTool(Controller controller)
        {
            // Creates the controller's ToolController on first use, and so does GetGrayTool.
            return GetToolController(controller).tool;
        }

        public GrayTool GetGrayTool(Controller controller)
        {
            return grayedTools[GetToolController(controller).selected_tool];
        }

        public void ToolCancel()
        {
            ToolBase.CancelFollowTool();

            foreach (ToolController cinfo in tool_controllers)
                cinfo.Cancel();
        }

        /// <summary>
        /// The first call after a hide builds menuOptions by copying the top-level icons and
        /// letting each tool add submenu icons through the callback. Those icons get their parent
        /// link and the curved layout, and are appended unless flagged. Later calls reuse the list,
        /// and seen_menu_options tells EnsureSelected whether the list already existed.
        /// </summary>
        void ShowGrayedTools()
        {
            bool seen_menu_options = menuOptions != null;
            if (!seen_menu_options)
            {
                menuOptions = new List<GrayTool>(grayedTools);  // copy
                selected_menu_option = null;

                for (int i = 0; i < grayedTools.Length; i++)
                    GetTool(i).PrepareMenuOptions(delegate (GrayTool grayedTool, GrayTool parentTool)
                    {
                        grayedTool.submenuFrom = parentTool;
                        AdjustGrayTool(grayedTool);
                        if (!grayedTool.dont_readd_to_menu_options)
                            menuOptions.Add(grayedTool);
                    });
            }

            foreach (GrayTool grayedTool in menuOptions)
                grayedTool.ToolBoxActivate();
            GrayTool selected_tool = selected_menu_option != null ? menuOptions[selected_menu_option.Value]
                                                                  : null;
            GrayTool.UpdateMaterialColorOnTopLevelTools(menuOptions, selected_tool);
            if (selected_tool == null)
            {
                textHint.SetActive(false);
            }
            else
            {
                selected_tool.EnsureSelected(menuOptions, seen_menu_options);

                textHint.SetActive(selected_tool.toolName != null);
                if (selected_tool.toolName != null)
                {
                    textHint.transform.localPosition = selected_tool.transform.localPosition;
                    textHint.transform.localRotation = selected_tool.transform.localRotation;
                    if (selected_tool.toolNameAlternatePosition)
                    {
                        // The alternate hint spot is offset along the icon's own rotation, 1.25 cm
                        // up and 5.5 cm back, and tilted 12 degrees.
                        textHint.transform.localPosition += textHint.transform.localRotation * (new Vector3(0, .0125f, -.055f));
                        textHint.transform.localRotation *= Quaternion.Euler(-12f, 0f, 0f);
                    }
                    textHint.GetComponentInChildren<Text>().text = selected_tool.toolName;
                    textHint.GetComponentInChildren<Image>().color = selected_tool.textHintColor;

                    // The real local position is restored after the next physics step; until then
                    // the hint is parked 2000 units up in world space.
                    StartCoroutine(AdjustLocalPosition(textHint.transform, textHint.transform.localPosition));
                    textHint.transform.position = new Vector3(0f, 2000f, 0f);
                }
            }
        }

        static IEnumerator AdjustLocalPosition(Transform tr, Vector3 localpos)
        {
            yield return new WaitForFixedUpdate();
            tr.localPosition = localpos;
        }

        /// <summary>
        /// Only submenu icons, at indices from grayedTools.Length on, are destroyed; top-level
        /// icons are kept and just deactivated.
        /// </summary>
        void HideGrayedTools()
        {
            if (menuOptions != null)
            {
                for (int i = grayedTools.Length; i < menuOptions.Count; i++)
                    menuOptions[i].DestroyGrayTool();
                menuOptions = null;
            }
            foreach (GrayTool grayedTool in grayedTools)
                grayedTool.ToolBoxDeactivate();

            textHint.SetActive(false);
        }

        ToolController GetToolController(Controller ctrl)
        {
            // A null ctrl marks a fresh entry. It is registered, starts on slot 0, and gets its
            // tool at once if tools are currently active.
            var cinfo = ctrl.GetAdditionalData(ref ctrl_info);
            if (cinfo.ctrl == null)
            {
                tool_controllers.Add(cinfo);
                cinfo.Initialize(this, ctrl);
                if (tools_activated)
                    cinfo.ActivateTool();
            }
            return cinfo;
        }

        void ActivateTools()
        {
            // Pointers are cleared on every call, but overlays and tools are only activated on the
            // transition from inactive.
            foreach (var ctrl in Baroque.GetControllers())
                ctrl.SetPointer(null);
            cursor_transform = null;

            if (!tools_activated)
            {
                ToolBase.ActivateOverlays();
                foreach (ToolController cinfo in tool_controllers)
                    cinfo.ActivateTool();
                tools_activated = true;
            }
        }

        void ShowCursor(Controller ctrl)
        {
            if (selected_menu_option == null)
            {
                cursor_transform = null;
                ctrl.SetPointer(null);
            }
            else
            {
                GameObject pointer_prefab = null;
                // Command icons beyond the top-level slots have no tool prefab, so SetPointer
                // receives null for them.
                if (selected_menu_option.Value < grayedTools.Length)
                    pointer_prefab = grayedTools[selected_menu_option.Value].toolPrefab.gameObject;
                cursor_transform = ctrl.SetPointer(pointer_prefab);
            }
        }

        void DeactivateTools()
        {
            if (tools_activated)
            {
                tools_activated = false;
                ToolBase.DeactivateOverlays();
                ToolBase.CancelFollowTool();
                foreach (ToolController cinfo in tool_controllers)
                    cinfo.DeactivateTool();
            }
            // Pointers and controller hints are cleared even when the tools were already inactive.
            foreach (var ctrl in Baroque.GetControllers())
            {
                ctrl.SetPointer(null);
                ctrl.SetControllerHints(null, null, null, null, null, null);
            }
            cursor_transform = null;
        }

        /// <summary>
        /// Each controller's tool is looked up again, but SwitchToToolOnController only runs where
        /// the tool differs from the last one switched in, or after ForceSwitching.
        /// </summary>
        public void ReactivateTools()
        {
            if (tools_activated)
            {
                DeactivateTools();
                ActivateTools();
            }
        }

        public void UpdateAllowedActions()
        {
            // Tool context is redone only when picking is forbidden or a tutorial tool is pending.
            if (!model.allowed_actions[(int)Model.ACTION.PICK] || model.tutorialTool != null)
            {
                ToolCancel();
                AdjustContextForTools();
                ReactivateTools();
            }

            var disable_tool = grayedTools[0];
            string disable_tool_name = disable_tool.toolName;
            if (model.allowed_actions[(int)Model.ACTION.EXPORT])
            {
                // " (disabled)" is 11 characters, so "X (disabled)" goes back to "X"; the suffix
                // is toggled on slot 0 according to the export permission, and never added twice.
                if (disable_tool_name.EndsWith(" (disabled)"))
                    disable_tool.toolName = disable_tool_name.Substring(0, disable_tool_name.Length - 11);
            }
            else
            {
                if (!disable_tool_name.EndsWith(" (disabled)"))
                    disable_tool.toolName = disable_tool_name + " (disabled)";
            }
        }

        public void ModelWasUpdated(bool orient_anim_only = false)
        {
            if (!orient_anim_only)
                T_Animation.DeactivateAnimations(reset_animation_finder: true, model_was_updated: true);
            T_Scale.DeactivateLocalSelection();
        }

        public bool CanShowMenuNow()
        {
            return model.allowed_actions[(int)Model.ACTION.PICK]
                   && model.geometry.textures_complete
                   && Selection.IsReady();
        }

        /// <summary>
        /// The current tool is told about the press even when the menu cannot open. Only after that
        /// are the tools deactivated and the icons shown, and calling the drag handler at once
        /// positions the box and computes the first highlight.
        /// </summary>
        void Gt_onToolBoxDown(Controller controller)
        {
            if (ToolBase.ControllersUpdateWasSuspended())
                return;

            ToolCancel();

            ToolController cinfo = GetToolController(controller);
            if (cinfo.tool != null)
                cinfo.tool.HandleClickToolBoxButton();

            if (!CanShowMenuNow())
                return;

            DeactivateTools();

            previousControllerPos = controller.position;
            shift = new Vector2(0, -0.07f); //put the toolbox underneath the controller
            transform.localScale = Vector3.one * SettingsOptions.GetToolboxSize();
            ShowGrayedTools();
            ShowCursor(controller);
            toolbox_initial_time = Timed.time;
            toolbox_fixed_in_space = SettingsOptions.GetToolboxFixed();
            if (toolbox_fixed_in_space)
            {
                MoveToolboxToFixedPosition(controller);
            }
            Gt_onToolBoxDrag(controller);

            ToolBase.RemoveTextOnControllers();
        }

        /// <summary>
        /// Returns the yaw for the toolbox. It builds a vector that is 1.2 up minus the unit
        /// direction from the head to the controller, rotates the controller's forward by the
        /// rotation that takes this vector to straight up, and reads the yaw of the result.
        /// Degenerate vectors give 0.
        /// </summary>
        float GetControllerMainEulerAngle(Controller controller)
        {
            Vector3 forward = controller.transform.forward;
            Vector3 ctrl_rel_pos = controller.position - Baroque.GetHeadTransform().position;
            if (ctrl_rel_pos.sqrMagnitude < 1e-9f)  // just to be safe
                return 0f;
            Vector3 other_vector = new Vector3(0f, 1.2f, 0f) - ctrl_rel_pos.normalized;    // point in approximately 45 degrees downwards
            if (other_vector.sqrMagnitude < 1e-9f)  // just to be safe
                return 0f;
            Quaternion rot = Quaternion.FromToRotation(other_vector, Vector3.up);
            Vector3 rotated_dir = rot * forward;
            return Quaternion.LookRotation(rotated_dir).eulerAngles.y;
        }

        void MoveToolboxToFixedPosition(Controller controller)
        {
            float ctrl_angle_y = GetControllerMainEulerAngle(controller);
            CheckFinite.Check(ctrl_angle_y);
            Quaternion main_rotation = Quaternion.Euler(0f, ctrl_angle_y, 0f);
            transform.rotation = main_rotation;
            // shift becomes (x, y, 0) in world space with no scaling, so the initial (0, -0.07)
            // places the box origin 0.07 above the controller.
            transform.position = controller.position - (Vector3)shift;
        }

        /// <summary>
        /// The scale factor is Lerp(1, 0.5, exp(-60t)): 0.5 at opening and about 0.975 after 0.05
        /// s, since exp(-3) is about 0.05. A zero original_size marks an icon whose full scale has
        /// not yet been captured.
        /// </summary>
        void GrowToolboxIcons()
        {
            //grow icons on toolbelt from small (0.5x) to full (1x scale)
            float t = Timed.time - toolbox_initial_time;
            float factor = Mathf.Lerp(1f, 0.5f, Mathf.Exp(-t * 60f));
            foreach (var grt in menuOptions)
            {
                if (grt.original_size == 0f)
                    grt.original_size = grt.transform.localScale.y;
                grt.transform.localScale = Vector3.one * (grt.original_size * factor);
            }
        }
        Vector3 MoveToolbox(Controller controller)
        {
            float ctrl_angle_y = GetControllerMainEulerAngle(controller);
            CheckFinite.Check(ctrl_angle_y);
            Quaternion main_rotation = Quaternion.Euler(0f, ctrl_angle_y, 0f);

            //change position of gtool based on cursor movement
            if (!CheckFinite.IsFinite(shift))       // just to be safe
                shift = Vector2.zero;
            // The negated comparison also discards NaN movement, as well as jumps of 5 or more.
            var hand_moved = controller.position - previousControllerPos;
            if (!(hand_moved.magnitude < 5))       // messed up positioning on the screen!
                hand_moved = Vector3.zero;
            CheckFinite.Check(hand_moved);
            float scale = transform.localScale.y;
            hand_moved /= scale;
            // Horizontal motion is boosted by 1.5 raised to the hand speed capped at 1, so at most
            // 1.5 times; vertical motion is not boosted.
            var speed = Mathf.Pow(1.5f, controller.velocity.magnitude < 1f ? controller.velocity.magnitude : 1f);
            shift.x += Vector3.Dot(main_rotation * Vector3.right, hand_moved) * speed;
            shift.y += Vector3.Dot(main_rotation * Vector3.up, hand_moved);

            Quaternion imr;
            // The box is placed so that the curved point for -shift lands on the controller, plus
            // a 0.007 depth offset, all scaled by the box size.
            Vector3 pos = GetCurvingEffect(-shift, out imr);
            CheckFinite.Check(shift);

            previousControllerPos = controller.position;

            var local_tr_vec = new Vector3(pos.x, pos.y, -pos.z + 0.007f) * scale;
            var final_rotation = main_rotation * imr;
            transform.rotation = final_rotation;
            transform.position = controller.position + final_rotation * local_tr_vec;
            // Negating x and y turns this into the curved point for +shift (sine is odd, cosine is
            // even), the same space as each icon's tool_xyz. For example, a shift of (0, -0.07)
            // returns (0, -0.07, 0).
            pos.x = -pos.x;
            pos.y = -pos.y;
            return pos;
        }

        /* Inverse of 'GetCurvingEffect' for the grayed tools.
           Compute a shift for the "ToolBox" fixed in space.
        */
        Vector3 ComputeShiftFromFixedToolbox(Controller controller)
        {
            Vector3 disabled = new Vector3(0, 0, -100f);
            var local_position = transform.InverseTransformPoint(controller.position);
            if (local_position.z < -0.495f)     //if the local position of the controller(x,y,z) is too far back behind the toolbelt, disable all tools
                return disabled;
            // The controller is moved into coordinates centred on the cylinder axis and projected
            // radially onto the 0.5 circle. Radii outside about 0.25 to 0.71 are rejected; for
            // example, a radius of 0.4 gives a factor of 1.25. The disabled point at z -100 is far
            // from every icon, so nothing is highlighted.
            local_position.z += 0.5f;

            var cylindrical_radius = new Vector2(local_position.x, local_position.z).magnitude;
            var factor = 0.5f / cylindrical_radius;
            if (factor < 0.7f || factor > 2f)
                return disabled;

            local_position.x *= factor;
            local_position.z *= factor;
            local_position.z -= 0.5f;
            return local_position;
        }

        void Gt_onToolBoxDrag(Controller controller)
        {
            if (menuOptions == null)
                return;
            // When updates become suspended mid-drag, the toolbox closes as if released, but
            // without selecting anything.
            if (ToolBase.ControllersUpdateWasSuspended())
            {
                LeaveToolBox();
                return;
            }

            Vector3 shift;
            if (toolbox_fixed_in_space)
            {
                GrowToolboxIcons();
                shift = ComputeShiftFromFixedToolbox(controller);
            }
            else
            {
                shift = MoveToolbox(controller);
            }



            // find the nearest tool to the cursor
            int? nextSelectedTool = null;
            // The selection has hysteresis. The highlighted icon's squared distance is scaled
            // down, and each winner is stored 1% worse, so a later icon must be clearly closer to
            // take over. The cutoff is 3 cm, or 4.5 cm for a fixed box.
            float closest2 = float.PositiveInfinity;
            float closest_to_visible_2 = float.PositiveInfinity;
            float distance2_max = toolbox_fixed_in_space ? 0.045f * 0.045f
                                                         : 0.03f * 0.03f;
            System.Action<int, float> consider_option = delegate (int i, float reduction_factor)
            {
                // Fully hidden icons are skipped, while closest_to_visible_2 only tracks icons
                // that are active.
                if (menuOptions[i].fully_hidden)
                    return;

                float dist2 = (shift - GetToolXYZ(menuOptions[i])).sqrMagnitude;
                if (dist2 < closest_to_visible_2 && menuOptions[i].gameObject.activeSelf)
                    closest_to_visible_2 = dist2;
                if (i == selected_menu_option)
                    dist2 *= reduction_factor;

                if (dist2 > distance2_max)
                    return;
                if (dist2 < closest2)
                {
                    nextSelectedTool = i;
                    closest2 = dist2 * 1.01f;
                }
            };

            for (int i = 0; i < menuOptions.Count; i++)
                consider_option(i, 0.7f);

            if (nextSelectedTool == null && selected_menu_option != null)
            {
                var cur_tool = menuOptions[selected_menu_option.Value];
                // If nothing is in range, the current icon gets a second pass with a stronger
                // reduction applied to its squared distance. For example, 0.15 keeps it
                // highlighted up to about 7.7 cm in hand-following mode, because 0.0009 / 0.15 =
                // 0.006.
                consider_option(selected_menu_option.Value,
                                cur_tool.executeCmd != null && cur_tool.onSelectMat == null ? 0.45f : 0.15f);

                if (nextSelectedTool == null && closest_to_visible_2 < (0.075f * 0.075f))
                {
                    // if we're at distance but there is an invisible tweezer closer to us, keep this one
                    nextSelectedTool = selected_menu_option;
                }
            }


            if (nextSelectedTool != selected_menu_option)
            {
                // The haptic pulse fires only when landing on an icon, not when leaving one; any
                // change rebuilds the icon colours, the hint and the cursor.
                if (nextSelectedTool != null)
                    controller.HapticPulse(500);
                selected_menu_option = nextSelectedTool;
                ShowGrayedTools();
                ShowCursor(controller);
            }
        }

        void LeaveToolBox()
        {
            HideGrayedTools();
            AdjustContextForTools();

            ActivateTools();
        }

        void Gt_onToolBoxUp(Controller controller)
        {
            if (menuOptions == null)
                return;

            GrayTool gt = null;

            if (selected_menu_option != null)
            {    //receive the option selected and activate it
                int n = (int)selected_menu_option;
                gt = menuOptions[n];

                // Command icons are only logged, while top-level icons become this controller's
                // tool. ForceSwitching makes the switch happen even when the same tool is picked
                // again.
                if (n >= grayedTools.Length)
                {
                    ToolController.ReportTool(controller, gt.toolName);
                }

                if (n < grayedTools.Length)
                {
                    ToolController cinfo = GetToolController(controller);
                    cinfo.ForceSwitching();
                    cinfo.SetSelectedTool(n, gt.toolName);
                }
            }
            LeaveToolBox();

            // The command runs after LeaveToolBox, so the tools are already reactivated when it
            // executes.
            if (gt != null && gt.executeCmd != null)
                gt.executeCmd(controller);
        }

        public void ChangeSelectedTool(Controller controller, GrayTool gt)
        {
            // A submenu icon resolves to its top-level ancestor. If that is not one of the slots,
            // nothing is selected, but the context is still adjusted and the tools are still
            // reactivated.
            while (gt.submenuFrom != null)
                gt = gt.submenuFrom;

            for (int i = 0; i < grayedTools.Length; i++)
                if (grayedTools[i] == gt)
                    GetToolController(controller).SetSelectedTool(i, gt.toolName);

            AdjustContextForTools();

            ReactivateTools();
        }

        /// <summary>
        /// Replacements are cached in mat_mapping by original material, so icons sharing a material
        /// also share one replacement. Non-Standard materials are left as they are, and the
        /// modified array is assigned back because sharedMaterials hands out a copy.
        /// </summary>
        void ChangeMaterialsToCustomShader(GameObject go)
        {
            Shader standard_shader = Shader.Find("Standard");
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i].shader != standard_shader)
                        continue;    // only for Standard materials
                    Material replacement;
                    if (!mat_mapping.TryGetValue(materials[i], out replacement))
                    {
                        replacement = new Material(materials[i]);
                        replacement.shader = customShader;
                        mat_mapping[materials[i]] = replacement;
                    }
                    materials[i] = replacement;
                }
                renderer.sharedMaterials = materials;
            }
        }
        Dictionary<Material, Material> mat_mapping = new Dictionary<Material, Material>();

        /// <summary>
        /// Wraps a flat position around a vertical 0.5 m circle curving back toward negative z. For
        /// example, x = 0.1 gives an angle of 0.2 rad and a point of about (0.0993, y, -0.00997),
        /// with a matching 11.5-degree yaw.
        /// </summary>
        Vector3 GetCurvingEffect(Vector2 position, out Quaternion rotation)
        {
            const float CURVING_EFFECT = 0.5f;             // 0.5 meters circle
            float rotation_y = position.x / CURVING_EFFECT;
            rotation = Quaternion.Euler(0f, rotation_y * Mathf.Rad2Deg, 0f);
            return new Vector3(CURVING_EFFECT * Mathf.Sin(rotation_y),
                               position.y,
                               CURVING_EFFECT * (Mathf.Cos(rotation_y) - 1f));
        }

        Vector3 GetToolXYZ(GrayTool grayedTool)
        {
            return grayedTool.tool_xyz;
        }

        public void SerializeOverlays(ISerialization ser)
        {
            // Overlays are written only while the toolbox is open, and inactive icons are left
            // out; the cursor's overlay is written too, when it has one.
            if (menuOptions != null)
                foreach (var grt in menuOptions)
                    if (grt.gameObject.activeSelf)  // disabled tools shouldn't be saved
                        grt.SerializeOverlayWithId(ser);
            if (cursor_transform != null)
            {
                var ov = cursor_transform.GetComponent<Overlay>();
                if (ov != null)
                    ov.SerializeOverlayWithId(ser);
            }
        }
    }
}

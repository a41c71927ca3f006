/*
 * Shared base for the VR editing tools. ControllersUpdate, registered by ActivateOverlays, runs
 * once per frame: it starts the overlay list and lets each controller's tool hover until one
 * claims the controller. After that it drives a click/drag state machine in clicking_status, which
 * calls the active tool's HandleDrag, HandleAccept or Cancel. The frame ends by committing
 * overlays, controller hints and the selection display. Nearly all state is static, so one tool
 * action at most runs at a time across all controllers. The overlay helpers need an active overlay
 * list. AutoAdjust snaps points to input points, fixed distances and isocele triangles, deferring
 * its guide overlays until the final point is known.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using VRSketch4.AffineSpace;
using VRSketch4.Dialog;
using BaroqueUI;
using Stopwatch = System.Diagnostics.Stopwatch;
using Time = BaroqueUI.Timed.Time;
using Plane = VRSketch4.AffineSpace.Plane;


namespace VRSketch4
{
	/// <summary>
	/// Subclasses override the hover, drag, accept and cancel hooks below, and the base decides
	/// from the shared static click state when each one is called. Because follow_tb is a single
	/// static field, at most one tool is being used at any time.
	/// </summary>
	public abstract class ToolBase : MonoBehaviour
	{
		/// <summary>
		/// Tolerance for treating a coordinate, distance or normal length as zero. Squared (1e-10),
		/// it is also the degenerate-area test in OverlayUVRectangle and the corner-merge test in
		/// PolygonBuilder.
		/// </summary>
		public const double EPSILON = 1e-5;

		/// <summary>
		/// Called every frame for each controller while no tool is in use. Returning true makes
		/// ControllersUpdate call StartUsingTool with this controller and skip hovering for the
		/// remaining controllers that frame.
		/// </summary>
		protected abstract bool HandleHover(Controller controller);
		protected        virtual void InitializeTool() { }
		protected        virtual void HandleCancel() { }
		protected        virtual void HandleAccept() { }
		/// <summary>
		/// Asked right after HandleAccept, when the click state falls back to idle. Returning true
		/// restarts tracking with the same controller (fresh state 1 or 4) instead of firing the
		/// finished stat event.
		/// </summary>
		protected        virtual bool ContinueDragAfterAccept(Controller follow_ctrl, Controller other_ctrl = null) { return false; }
		protected        virtual void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null) { }
		/// <summary>
		/// When true, releasing the trigger before the drag threshold (state 1) ends the action at
		/// once. The click is then accepted instead of entering the trigger-up state 3.
		/// </summary>
		protected        virtual bool AlwaysStopAfterTriggerRelease() { return false; }
		/// <summary>
		/// Receives one step per scroll tick from Tb_ScrollWheelMoved: true for up or for a
		/// positive joystick deflection.
		/// </summary>
		protected        virtual void MoveScrollWheel(bool up) { }
		/// <summary>
		/// Consulted first in Tb_ScrollWheelMoved for the controller's selected tool; returning
		/// true swallows that scroll event entirely.
		/// </summary>
		protected        virtual bool HandleCustomJoystick(Controller ctrl) { return false; }
		/// <summary>
		/// Lets the tool being used add its own overlays in SerializeOverlays, beyond the shared
		/// overlay list.
		/// </summary>
		protected        virtual void SerializeExtraOverlays(ISerialization ser) { }
		public virtual void HandleClickToolBoxButton() { }
		public           virtual void SwitchToToolOnController(Controller ctrl) { }
		/// <summary>
		/// In state 3, returning true makes a trigger press on any controller end the action, not
		/// only a press on follow_ctrl.
		/// </summary>
		protected        virtual bool DragClickBothControllers() { return false; }
		/// <summary>
		/// Edit tools need an edit-capable network connection in WorksWithConnection; non-edit
		/// tools skip that check.
		/// </summary>
		public           virtual bool IsEditTool() { return true; }
		protected   virtual string GetStatToolName() { return GetType().Name; }
		/// <summary>
		/// Scene singletons set by InitializeAfterLoading. Every static helper that touches them
		/// assumes that call has run, except FindTool, which returns null while tsel_ui is still
		/// null.
		/// </summary>
		protected   static      ToolSelectionUI tsel_ui;
		protected   static      Model           model;
		protected   static      Selection       selection;

		/// <summary>
		/// The OverlayList that the overlay helpers append to. ActivateOverlays creates it and
		/// DeactivateOverlays destroys and nulls it. UpdateSelectionDisplay and
		/// TemporaryHiddenOverlays swap it out temporarily and restore it afterwards.
		/// </summary>
		private static OverlayList overlays;
		/// <summary>
		/// Six slots indexed like _AxisDirection (+x, +y, +z, -x, -y, -z in the model referential).
		/// Each holds the longest straight alignment guide drawn this frame in that direction.
		/// OverlayStart zeroes them and the deferred partial-square edges read them.
		/// </summary>
		private static double[] straight_guides_length;
		/// <summary>
		/// Callbacks queued during the frame and run once in OverlayDone, before overlays.Done, so
		/// they see every guide length recorded that frame. Cleared in OverlayStart and again after
		/// running.
		/// </summary>
		private static OverlayFinishedDelegate overlay_finished;
		/// <summary>
		/// Selection highlight color for this frame. It is the selection color when any editing
		/// tool is active; otherwise it is clear, which makes UpdateSelectionDisplay drop the
		/// selection overlays.
		/// </summary>
		protected static Color overlay_selection_color;
		/// <summary>
		/// Passed to Bounds.Expand, which grows the box size by this amount on each axis before the
		/// current group's bounding box is drawn.
		/// </summary>
		protected const float CURRENT_GROUP_BOUNDS_EXPAND = 0.42f;
		/// <summary>
		/// Line thicknesses for OverlayEdge. Zero or below draws a mesh line; any positive value
		/// draws a cylinder of that thickness.
		/// </summary>
		public const float THIN_LINE = 0f;
		public const float HALFTHICK_LINE = 0.0025f;
		public const float THICK_LINE = 0.005f;
		public const float THICKER_LINE = 0.006f;
		public const float EXTRATHICK_LINE = 0.01f;
		public const float EXTRATHICK_FACE = 0.007f;
		/// <summary>
		/// Color and selection version used for the last selection display. OverlayDone rebuilds
		/// the display only when either one differs from the current value.
		/// </summary>
		private static object last_selection_version;
		private static Color last_selection_color;
		private static OverlayList selection_overlays;
		/// <summary>
		/// Replaced by a new object each time the selection overlays are rebuilt or destroyed, so
		/// comparing references shows whether the display changed.
		/// </summary>
		internal static object selection_overlays_tag;
		/// <summary>
		/// Click state machine driven by TrackMovements. 0 is idle (tools only hover); 1 is trigger
		/// held just after start; 2 is dragging with the trigger held. 3 is trigger released after
		/// a short click, with the tool following the controller until the next press. 4 waits
		/// until every trigger is up; 5 waits for a press that starts a drag.
		/// </summary>
		private static int clicking_status;
		/// <summary>
		/// Bitmask, by controller index, of triggers already seen pressed on the previous frame. -1
		/// sets every bit, so a trigger already held when tracking resumes does not count as a
		/// fresh press.
		/// </summary>
		private static int pressing_status;
		/// <summary>
		/// Built during the frame and copied into pressing_status at its end. It starts at -1 and
		/// loses the bit of each controller whose trigger is up.
		/// </summary>
		private static int pressing_status_next_frame;
		/// <summary>
		/// Controller and tool of the current action. follow_tb is cleared at the end of any frame
		/// that finishes idle.
		/// </summary>
		private static Controller follow_ctrl;
		private static ToolBase follow_tb;
		/// <summary>
		/// Set by ContinueLockingUsingTool during a drag and cleared each frame right after
		/// TrackMovements. A tool must therefore call it every frame to keep forcing state 4.
		/// </summary>
		private static ToolBase locked_using_tb;
		/// <summary>
		/// Statistics event. It is rearmed when a tool starts, then fired with the tool name on
		/// accept or with a " cancelled" suffix on cancel.
		/// </summary>
		private static StatEvent clicking_stat_event;
		/// <summary>
		/// Double-click candidate: expiry time, position and controller of the last new press. It
		/// is cleared once that controller moves farther than DISTANCE_DBLCLICK_MIN from the press
		/// point.
		/// </summary>
		private static Time next_doubleclick_time;
		private static Vector3 doubleclick_origin;
		private static Controller doubleclick_ctrl;
		/// <summary>
		/// Reset to false at the start of each frame and becomes true during a drag in state 3. Any
		/// tool or helper can set it back to false to keep the other controller from starting a
		/// teleport.
		/// </summary>
		protected static bool other_ctrl_can_teleport;
		/// <summary>
		/// The teleport tool while the non-following controller is teleporting, null otherwise.
		/// While it is set, that controller is hidden from HandleDrag.
		/// </summary>
		private static T_Teleport other_ctrl_is_teleporting;
		/// <summary>
		/// State 1 turns into a drag once the controller moves more than 0.05 units from its start,
		/// or once the trigger stays held longer than 0.7 s of unscaled time.
		/// </summary>
		private const float DISTANCE_MOVEMENT_MIN = 0.05f;
		private const float DISTANCE_MOVEMENT_TIME = 0.7f;
		/// <summary>
		/// A second press counts as a double click when it comes within DOUBLE_CLICK_DELAY seconds
		/// and the controller has stayed within DISTANCE_DBLCLICK_MIN of the first press.
		/// </summary>
		private const float DISTANCE_DBLCLICK_MIN = 0.02f;
		private const float DOUBLE_CLICK_DELAY = 0.9f;
		/// <summary>
		/// Start time and controller position for the state-1 drag test, both set by
		/// InitiateTracking.
		/// </summary>
		private static Time track_start_time;
		private static Vector3 initial_ctrl_position;
		/// <summary>
		/// Earliest time the held joystick may emit its next scroll step. NegativeInfinity marks
		/// that the stick went back below the low threshold, so the next deflection steps at once.
		/// </summary>
		private static Time end_joystick_tick;
		/// <summary>
		/// Optional extra InputPoint that FindAlignment tries after the base input point and before
		/// the selection's input points. explicit_guide_point_used receives the time whenever that
		/// happens.
		/// </summary>
		public static InputPoint explicit_guide_point;
		public static Time explicit_guide_point_used;
		/// <summary>
		/// Per-controller hint data obtained through GetAdditionalData. OverlayStart clears it,
		/// CustomHint fills it during the frame and OverlayDone sends it.
		/// </summary>
		private static AnyCustomHint[] custom_hint;
		/// <summary>
		/// Per-controller hover timers that turn a steadily hovered feature into an InputPoint;
		/// dropped on Cancel.
		/// </summary>
		private static InputPointCandidate[] input_point_candidates;
		/// <summary>
		/// Per-frame flags: whether a laser-finder raytrace ran, and whether the current
		/// HandleHover called CustomHintAndInputPoint. called_find_closest keeps the last
		/// FindClosest result, which ControllersUpdate reuses for idle-controller input points.
		/// </summary>
		internal static bool called_laserfinder_raytrace;
		private static bool called_custom_hint_and_input_point;
		private static Selection.Select called_find_closest;
		/// <summary>
		/// Per-controller haptic state. Nulled in DeactivateOverlays, so it restarts from
		/// WholeSpace.
		/// </summary>
		private static HapticFeedback[] haptic_feedback;

		/// <summary>
		/// Callback used by PrepareMenuOptions to register a grayed tool under a parent tool.
		/// </summary>
		public delegate void AddGrayedToolDelegate(GrayTool grayedTool, GrayTool parentTool);
		private delegate void OverlayFinishedDelegate();

		// ------------------------------------------------------------

		public virtual bool LocalToolGripDown(Controller ctrl) { return false; }
		public virtual void PrepareMenuOptions(AddGrayedToolDelegate add_tool) { }
		/// <summary>
		/// Default touchpad icon for this tool. IsCurrentlyTracking asks for it only when tools are
		/// activated and the menu can show.
		/// </summary>
		protected virtual CustomizeController.ETouchpadHighlight TouchpadHighlight(Controller ctrl) { return CustomizeController.ETouchpadHighlight.MenuIcon; }
		/// <summary>
		/// An edit tool works only while the network connection accepts edits. Otherwise
		/// ControllersUpdate shows the can't-use pointer through HandleHoverNotConnected instead of
		/// hovering or dragging.
		/// </summary>
		protected virtual bool WorksWithConnection() { return IsEditTool() ? SceneLoader.Get<NetworkConn>().IsConnectedForEdits() : true; }
		public virtual bool EnableMenuButton() { return true; }
		/// <summary>
		/// Extra popup menu entries for the controller; the default is an empty array.
		/// </summary>
		public virtual IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl) { return new PopupMenuItem[] { }; }

		/// <summary>
		/// Builds a menu entry that opens the distance keypad on ctrl, seeded with distance, and
		/// sends the typed number to on_set_number. active is forced off while no tool is in use,
		/// since GetControllerUsingTool returns null when idle.
		/// </summary>
		protected PopupMenuItem DistanceMenuItem(string text, Controller ctrl, double distance, RecognizeNumbers.NumberRecognized on_set_number,
												bool active = true)
		{
			active = active && GetControllerUsingTool() != null;
			return new PopupMenuItem(text,
				PopupMenuItem.ActionIf(active, delegate () {
					DistanceKeypad.OpenKeypad(ctrl, 0.1f, distance, on_set_number);
				}));
		}

		/// <summary>
		/// Builds the lock-direction entry. When active and LockableInputPointSetting supplies
		/// text, the entry uses that text and LockMenuSelected. Otherwise it is a "lock direction"
		/// entry with a null action. The explanatory hint is left out while a lock is already on.
		/// </summary>
		protected PopupMenuItem LockMenuItem(bool active = true)
		{
			active = active && GetControllerUsingTool() != null;
			string text = null;
			if(active)
				text = LockableInputPointSetting.GetDefaultLockMenuText();
			string hint = LockableInputPointSetting.CurrentlyLocked() ? null :
				"Lock movements to the current\naxis or plane, even if you\nmove the controller away\n(like the shift key in SketchUp)";
			if(text == null)
				return new PopupMenuItem("lock direction", null, hint);
			return new PopupMenuItem(text, LockableInputPointSetting.LockMenuSelected, hint);
		}

		/// <summary>
		/// Adds a centered title row, then one row per inner array, with each number as a column
		/// and a check mark before the current value. Clicking column k of a row calls onChanged
		/// with that row's k-th number. For numbers {{1,2,3}} and current 2, the row shows 1, ✓2,
		/// 3, and clicking the middle column calls onChanged(2).
		/// </summary>
		protected void AddDigitsMenu(List<PopupMenuItem> cmds, string title, int[][] numbers, int current, UnityEngine.Events.UnityAction<int> onChanged)
		{
			cmds.Add(new PopupMenuItem(title, PopupMenuItem.ECheckbox.Centered));

			foreach(int[] number_columns in numbers)
			{
				var it = number_columns.Select(i =>
				{
					string s = i.ToString();
					if(current == i)
						s = "✓" + s;
					return s;
				});
				cmds.Add(new PopupMenuItem(it.ToArray(),
					linesep_index =>
					{
						// number_columns is the foreach variable, so each row's callback keeps its
						// own array and linesep_index indexes into that row.
						int i = number_columns[linesep_index];
						onChanged.Invoke(i);
					}));
			}
		}

		// ------------------------------------------------------------

		public static void InitializeAfterLoading()
		{
			// Fetches the scene singletons and runs InitializeTool on every tool under the
			// selection UI, inactive ones included. Must run before ActivateOverlays or any
			// overlay helper.
			tsel_ui = SceneLoader.Get<ToolSelectionUI>();
			model = SceneLoader.Get<Model>();
			selection = SceneLoader.Get<Selection>();
			foreach(var tb in FindAllTools())
				tb.InitializeTool();
		}

		public static void ActivateOverlays()
		{
			// Asserts the overlays are not already active. Resets to idle and sets every pressing
			// bit, so a trigger held right now is not read as a new press. Then clears input
			// points and any lock before registering ControllersUpdate.
			Debug.Assert(overlays == null);
			clicking_status = 0;
			pressing_status = -1;
            SceneLoader.Get<Selection>().ClearInputPoints();
            LockableInputPointSetting.Reset();

            overlays = new OverlayList("Editing");
            tsel_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.TOOL, ControllersUpdate);
		}

		public static void DeactivateOverlays()
		{
			// Unregisters the update first, so no frame runs with a null overlay list. Then
			// destroys the overlays and the per-controller haptic state.
			tsel_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.TOOL, null);
			overlays.Destroy();
			overlays = null;
			haptic_feedback = null;
			SwipeDetection.DeactivateOverlays();
		}

		public static object SuspendControllersUpdate(bool hide_editing_icons = false)
		{
			// Clears the tool-override text, then saves and nulls every update event listed in
			// _UE_SUSPEND. The returned array is an opaque token that must go back to
			// RestoreControllersUpdate. Editing overlays are hidden only on request and only when
			// they exist.
			SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.ToolOverride, null, null);
			var ue_suspend = new ControllersUpdateEvent[ToolSelectionUI._UE_SUSPEND.Length];
			for(int i = 0; i < ToolSelectionUI._UE_SUSPEND.Length; i++)
			{
				ue_suspend[i] = tsel_ui.GetUpdateEvent(ToolSelectionUI._UE_SUSPEND[i]);
				tsel_ui.SetUpdateEvent(ToolSelectionUI._UE_SUSPEND[i], null);
			}
            if (hide_editing_icons && overlays != null)
                overlays.GetParent().SetActive(false);
            return ue_suspend;
		}

		public static void RestoreControllersUpdate(object saved)
		{
			// Reinstalls the events saved by SuspendControllersUpdate in the same slot order and
			// shows the overlays again. Setting every pressing bit keeps triggers held during the
			// suspension from registering as new presses.
			var update_events = (ControllersUpdateEvent[]) saved;
			for(int i = 0; i < ToolSelectionUI._UE_SUSPEND.Length; i++)
				tsel_ui.SetUpdateEvent(ToolSelectionUI._UE_SUSPEND[i], update_events[i]);
			SceneLoader.Get<TextOnController>().Deactivate(TextOnController.Usage.ToolOverride);
            if (overlays != null)
                overlays.GetParent().SetActive(true);
            pressing_status = -1;
		}

		public static bool ControllersUpdateWasSuspended()
		{
			// Treats a null event in the first suspendable slot as the suspended state.
			return tsel_ui.GetUpdateEvent(ToolSelectionUI._UE_SUSPEND[0]) == null;
		}

		public static T FindTool<T>() where T : ToolBase
		{
			if(tsel_ui == null)
				return null;
			// Searches the selection UI's children, inactive ones included; returns null before
			// InitializeAfterLoading.
			return tsel_ui.GetComponentInChildren<T>(true);
		}
		public static ToolBase[] FindAllTools()
		{
			// Needs tsel_ui to be set; includes inactive tools.
			return tsel_ui.GetComponentsInChildren<ToolBase>(true);
		}

		// ------------------------------------------------------------

        private static void OverlayStart()
        {
            // Begins a frame of overlays: drops deferred callbacks, restarts the list, clears
            // per-controller hints and guide lengths, and picks the selection color.
            overlay_finished = null;
            overlays.Start();

            if(custom_hint != null)
            foreach(var c in custom_hint)
                c.Clear();

            if(straight_guides_length == null)
                straight_guides_length = new double[6];
            System.Array.Clear(straight_guides_length, 0, 6);

            if(tsel_ui.any_editing_tool)
                overlay_selection_color = Selection.SELECTION_COLOR;
            else
                overlay_selection_color = Color.clear;

            // The current group's bounds are computed on a background thread and cached in
            // selection.current_group_bounds; a null cache means a new computation starts. The
            // task returns null when read access is unavailable, and an empty Bounds for the
            // top-level group.
            if(selection.current_group_bounds == null)
            {
                var geometry = selection.geometry;
                selection.current_group_bounds = new BkgndThread.Compute<Bounds?>(delegate {
                    using(var thread = geometry.TryReadAccess())
                    {
                        if(thread == null)
                            return null;

                        if(geometry.CurrentGroupIsTopLevel())
                            return new Bounds();
                        var group = thread.CurrentGroup();
                        return thread.GetLocalBoundsTransformed(group.gdef.cdef,
                                                                    model.edit_transform_f_inv);
                    }
                });
            }
            // While the answer is pending, nothing is drawn. A null answer clears the cache so the
            // next frame retries; a zero-extent answer (top level) draws no box.
            if(selection.current_group_bounds.TryGetAnswer(out var current_group_bounds))
            {
                if(current_group_bounds == null)
                    selection.current_group_bounds = null;
                else if(current_group_bounds.Value.extents != Vector3.zero)
                {
                    var e = current_group_bounds.Value;
                    e.Expand(CURRENT_GROUP_BOUNDS_EXPAND);
                    // The expanded local bounds are placed with the edit transform, so the box
                    // follows the group being edited.
                    var nab = new NotAlignedBounds(e, model.edit_transform_f);
                    OverlayBoxEdges(nab, selection.groupBoundingBoxMaterial, 0f,
                                    use_uv: true, for_removal: false);
                }
            }

            // Only while idle, and only when the selection version changed, queues a one-shot send
            // of the selection over the network. The send re-checks the version, so extra queued
            // calls do nothing.
            if(clicking_status == 0 && selection.currently_selected.Version != selection.version_selection_in_sketchup)
                SceneLoader.OneShotEvent(SendSelectionUpdateToSketchup);
            
            // Shows the overlay root again if TemporarilyHideOverlays or a suspension hid it.
            if(!overlays.GetParent().activeSelf)
                overlays.GetParent().SetActive(true);
        }

        public static void TemporarilyHideOverlays()
        {
            // Hides the overlay root until the next OverlayStart or RestoreControllersUpdate shows
            // it again; does nothing before activation.
            if(overlays!=null){
                GameObject overlayParent = overlays.GetParent();
                if(overlayParent != null)
                    overlayParent.SetActive(false);
            }
        }

        /// <summary>
        /// Draws one segment in model-local coordinates. Thickness zero or below gives a two-vertex
        /// line mesh; any other thickness gives a cylinder overlay. use_uv and for_removal only
        /// affect the line-mesh path.
        /// </summary>
        public static void OverlayEdge(Vector3d p1d, Vector3d p2d,
                                       Material mat = null, float thickness = 0f,
                                       bool use_uv=false, bool for_removal=false)
        {
            // Each end point is converted to float first, then goes through CheckFinite.
            Vector3 p1 = (Vector3)p1d;
            Vector3 p2 = (Vector3)p2d;
            CheckFinite.Check(p1);
            CheckFinite.Check(p2);

            if(thickness <= 0f)
            {
                Mesh mesh = OverlayMesh(mat, for_removal : for_removal);
                mesh.vertices = new Vector3[]{p1, p2};
                mesh.SetIndices(new int[]{ 0, 1 }, MeshTopology.Lines,
                                submesh : 0, calculateBounds : true);

                if(use_uv)
                {
                    // 1m at 10x means that the texture is scaled by 10 times.
                    // i.e. the texture consists of a pattern 10m wide.

                    Vector3 direction = model.transform.TransformVector((Vector3)(p2d - p1d));
                    // The texture coordinate runs along the edge's world length after the model
                    // transform, so a 0.3 world-unit edge gets u = 3 whatever the model scale.
                    Vector2 uv = new Vector2(direction.magnitude * 10f, 0f);
                    CheckFinite.Check(uv);
                    mesh.uv = new Vector2[]{Vector2.zero, uv};
                }
            }
            else
            {
                var c = overlays.NextOverlay<O_Cylinder>(selection.cylinderPrefab);
                c.SetMaterial(mat);
                c.SetPosition(p1, p2, thickness);
            }
        }

        /// <summary>
        /// Appends one segment to an instanced batch; the material and removal flag were set when
        /// the batch was taken from OverlayInstanced.
        /// </summary>
        public static void OverlayEdge(O_InstancedEdges oi,
                                       Vector3d p1d, Vector3d p2d)
        {
            oi.Add(p1d, p2d);
        }

        /// <summary>
        /// Returns a bitmask of the components larger than EPSILON (x = 1, y = 2, z = 4), with
        /// their count in dim; for (0.5, 0, 0.2) it returns 5 with dim 2. The mask indexes
        /// Selection.COLOR_FOR_ALIGNMENT.
        /// </summary>
        private static int AlignmentOfEdge_Ref(Vector3d direction, out int dim)
        {
            bool xyes = System.Math.Abs(direction.x) > EPSILON;
            bool yyes = System.Math.Abs(direction.y) > EPSILON;
            bool zyes = System.Math.Abs(direction.z) > EPSILON;
            dim = (xyes?1:0) + (yyes?1:0) + (zyes?1:0);
            return (xyes?1:0) + (yyes?2:0) + (zyes?4:0);
        }
        public static int AlignmentOfEdge(Vector3d direction, out int dim)
        {
            // Expresses the direction in the model's referential axes first, so alignment is
            // judged against the model axes rather than world axes.
            return AlignmentOfEdge_Ref(model.VectorToReferential(direction), out dim);
        }

        /// <summary>
        /// Draws a guide edge colored by which referential axes it spans. A single-axis guide
        /// records its length per direction. A guide spanning two axes also gets a small rectangle
        /// at the v1d end. With force_gray, the alignment-0 color is used and no rectangle is
        /// drawn.
        /// </summary>
        public static void OverlayEdgeForAlignment(Vector3d v1d, Vector3d v2d, float thickness,
                                                   bool thick_dashed=false, bool force_gray=false)
        {
            Vector3d p1 = model.PositionToReferential(v1d);
            Vector3d p2 = model.PositionToReferential(v2d);
            int dim;
            int alignment = AlignmentOfEdge_Ref(p2 - p1, out dim);
            if(force_gray)
            {
                alignment = 0;
                // Gray drops the two-axis rectangle by turning dim 2 into 0, while a single-axis
                // length is still recorded.
                dim = dim == 2 ? 0 : dim;
            }
            Color color = Selection.COLOR_FOR_ALIGNMENT[alignment];
            Material mat = Selection.GetMaterial(color);

            if(dim == 2)
            {
                /* Makes an approach around (p1,p2) to the point (p1) for each component that is
                   misaligned.  If p1,p2 itself is aligned already, then we just draw the line
                   from p1 to p2 as usual.  Otherwise, we draw it only between the two approaches.
                 */
                Vector3d p3 = p1;
                Vector3d p2copy = p2;
                bool p1p2alone = true;

                // Each component of p2copy whose offset from p1 exceeds the vertex distance is
                // clamped to p1 ± that distance, and fraction keeps the smallest ratio. E.g. p1 =
                // (0,0,0), p2 = (0.3,0.1,0) and distance 0.02 give p2copy = (0.02,0.02,0) and
                // fraction ≈ 0.067.
                double distance_vertex_min = selection.DistanceVertexMin();
                double fraction = 1.0;
                for(int i = 0; i < 3; ++i)
                    if(System.Math.Abs(p2copy[i] - p3[i]) > distance_vertex_min)
                    {
                        double f = distance_vertex_min / System.Math.Abs(p2copy[i] - p3[i]);
                        fraction = System.Math.Min(fraction, f);
                        p2copy[i] = p3[i] + (p2copy[i] > p3[i] ? +distance_vertex_min : -distance_vertex_min);
                    }

                // For a thin guide, the main line then starts at p1 + fraction·(p2 − p1), which is
                // (0.02, 0.0067, 0) in the example. If no component was clamped, only the
                // rectangle is drawn and the method returns after it.
                if(thickness == 0f)
                {
                    if(fraction < 1.0)
                        p1 = p1 + (p2 - p1) * fraction;
                    else
                        p1p2alone = false;
                }

                // p3, p4, p2copy and p5 form a rectangle in the guide's plane. The x component is
                // swapped when x is one of the two axes, otherwise z. In the example (mask 3), p4
                // = (0.02,0,0) and p5 = (0,0.02,0).
                Vector3d p4 = p3;
                Vector3d p5 = p2copy;
                int ipho = (alignment & 1) == 1 ? 0 : 2;
                p4[ipho] = p2copy[ipho];
                p5[ipho] = p3[ipho];

                p3 = model.ReferentialToPosition(p3);
                p4 = model.ReferentialToPosition(p4);
                p2copy = model.ReferentialToPosition(p2copy);
                p5 = model.ReferentialToPosition(p5);
                // The two sides leaving p1 are deferred to OverlayDone, so they can be shortened
                // against straight guides drawn later in the same frame. The lambdas capture these
                // locals after their last assignment.
                overlay_finished += () => _OverlayEdgePartialSquare(p3, p4, mat);
                overlay_finished += () => _OverlayEdgePartialSquare(p3, p5, mat);

                // The two far sides of the rectangle are drawn immediately.
                OverlayEdge(p4, p2copy, mat, 0f);
                OverlayEdge(p2copy, p5, mat, 0f);

                if(!p1p2alone)
                    return;
            }
            else if(dim == 1 && thickness == 0f)
            {
                // Remembers the longest single-axis guide per signed direction, for the deferred
                // rectangle sides.
                double length;
                int axis = _AxisDirection(p1, p2, out length);
                straight_guides_length[axis] = System.Math.Max(straight_guides_length[axis], length);
            }

            // Uses the possibly moved start point. The dashed variant draws from v2d to v1d with
            // the thick dashed material and texture coordinates along the edge.
            v1d = model.ReferentialToPosition(p1);
            if(thick_dashed)
            {
                mat = Selection.GetThickDashedLineMaterial(color);
                OverlayEdge(v2d, v1d, mat, 0f, use_uv: true);
            }
            else
                OverlayEdge(v1d, v2d, mat, thickness);
        }

        /// <summary>
        /// Returns the index of the largest signed component of p2 − p1 (0–2 for +x, +y, +z; 3–5
        /// for −x, −y, −z) together with its length. Ties keep the earlier index; (−0.4, 0.1, 0)
        /// gives axis 3 with length 0.4.
        /// </summary>
        private static int _AxisDirection(Vector3d p1, Vector3d p2, out double length)
        {
            Vector3d v = p2 - p1;
            length = v.x;
            int axis = 0;
            if(v.y > length) { length = v.y; axis = 1; }
            if(v.z > length) { length = v.z; axis = 2; }
            if(-v.x > length) { length = -v.x; axis = 3; }
            if(-v.y > length) { length = -v.y; axis = 4; }
            if(-v.z > length) { length = -v.z; axis = 5; }
            Debug.Assert(length >= 0);
            return axis;
        }
        /// <summary>
        /// Draws one deferred rectangle side unless a straight guide recorded this frame in the
        /// same direction already covers it. A shorter guide makes the side start where that guide
        /// ends: a 0.01 guide against a 0.02 side leaves the last 0.01.
        /// </summary>
        private static void _OverlayEdgePartialSquare(Vector3d p1, Vector3d p2, Material mat)
        {
            double length;
            int axis = _AxisDirection(p1, p2, out length);
            double guided_length = straight_guides_length[axis];
            if(guided_length > 0)
            {
                if(guided_length >= length)
                    return;
                p1 += (p2 - p1).normalized * guided_length;
            }
            OverlayEdge(p1, p2, mat, 0f);
        }

        public static void OverlayLoop(FaceDefinition.Loop loop,
                                       Material mat, bool closed = true,
                                       float thickness = 0f, bool for_removal = false)
        {
            OverlayLoop(loop.EnumVertices(), mat, closed, thickness, for_removal);
        }

        public static void OverlayLoop(O_InstancedEdges oi, FaceDefinition.Loop loop)
        {
            OverlayLoop(oi, loop.EnumVertices());
        }

        /// <summary>
        /// Converts to float vertices and uses the list overload.
        /// </summary>
        public static void OverlayLoop(IEnumerable<Vector3d> loop,
                                       Material mat, bool closed = true,
                                       float thickness = 0f, bool for_removal = false)
        {
            var list = new List<Vector3>();
            foreach(Vector3d v in loop)
                list.Add((Vector3)v);
            OverlayLoop(list, mat, closed, thickness, for_removal);
        }

        /// <summary>
        /// Adds every consecutive segment, then a closing one from the last vertex back to the
        /// first. An empty loop adds nothing; a single vertex adds one zero-length segment.
        /// </summary>
        public static void OverlayLoop(O_InstancedEdges oi, IEnumerable<Vector3d> loop)
        {
            Vector3? first = null;
            Vector3 prev = Vector3.zero;

            foreach(Vector3d v in loop)
            {
                Vector3 vv = (Vector3)v;
                if(!first.HasValue)
                    first = vv;
                else
                    oi.Add(prev, vv);
                prev = vv;
            }
            if(first != null)
                oi.Add(prev, first.Value);
        }

        /// <summary>
        /// A thin loop becomes one LineStrip mesh whose index list repeats vertex 0 at the end when
        /// closed (four vertices give 0,1,2,3,0). A thick loop becomes one cylinder per segment,
        /// starting from the last vertex when closed and from vertex 0 otherwise.
        /// </summary>
        public static void OverlayLoop(List<Vector3> loop,
                                       Material mat, bool closed = true,
                                       float thickness = 0f, bool for_removal = false)
        {
            if(thickness <= 0f)
            {
                Mesh mesh = OverlayMesh(mat, for_removal : for_removal);
                MeshMaker.SetVerticesAndIndexFormat(mesh, loop);

                int count = loop.Count;
                int[] indices = new int[count + (closed ? 1 : 0)];
                for(int i = 0; i < count; ++i)
                    indices[i] = i;
                if(closed)
                    indices[count] = 0;
                mesh.SetIndices(indices, MeshTopology.LineStrip,
                                submesh : 0, calculateBounds : true);
            }
            else
            {
                int count = loop.Count;
                Vector3d prev = (Vector3d)loop[closed ? count-1 : 0];
                for(int i = closed ? 0 : 1; i < count; ++i)
                {
                    Vector3d p = (Vector3d)loop[i];
                    OverlayEdge(prev, p, mat, thickness);
                    prev = p;
                }
            }
        }

        /// <summary>
        /// Draws an edge with the selection's hidden-edge material and texture coordinates along
        /// its length.
        /// </summary>
        public static void OverlayHiddenEdge(Vector3d p1, Vector3d p2)
        {
            OverlayEdge(p1, p2, selection.hiddenEdgeMaterial, 0f,
                        use_uv: true, for_removal: false);
        }

        /// <summary>
        /// shift_upwards is a world-space length. Dividing by the model's y scale turns it into
        /// model units before it is rotated onto the pointer's up axis: 0.01 at scale 0.5 becomes
        /// 0.02.
        /// </summary>
        protected static Vector3d ShiftUpwards(Vector3d position, Quaternion rotation, float shift_upwards)
        {
            shift_upwards /= model.transform.localScale.y;
            Vector3 up = rotation * new Vector3(0, shift_upwards, 0);
            return position + (Vector3d)up;
        }

        public void OverlayPointer(Vector3d position, Quaternion rotation, float shift_upwards)
        {
            OverlayPointer(ShiftUpwards(position, rotation, shift_upwards), rotation);
        }

        /// <summary>
        /// Requires a GrayTool on the same object.
        /// </summary>
        public GameObject GetToolPrefab()
        {
            return GetComponent<GrayTool>().toolPrefab.gameObject;
        }

        public void OverlayPointer(Vector3d position, Quaternion rotation)
        {
            // Uses the tool's own prefab from its GrayTool component.
            O_Pointer prefab = GetComponent<GrayTool>().toolPrefab;
            OverlayPointer(position, rotation, prefab);
        }

        /// <summary>
        /// Takes the next pointer overlay of the prefab's type from the active list and places it;
        /// the static variants accept any prefab.
        /// </summary>
        public static O_Pointer OverlayPointer(Vector3d position, Quaternion rotation, O_Pointer prefab)
        {
            Debug.Assert(prefab != null);
            O_Pointer pointer = overlays.NextOverlay<O_Pointer>(prefab);
            pointer.SetPosition(position, rotation);
            return pointer;
        }
        public static O_Pointer OverlayPointer(Vector3d position, Quaternion rotation, O_Pointer prefab,
                                               float shift_upwards)
        {
            return OverlayPointer(ShiftUpwards(position, rotation, shift_upwards), rotation, prefab);
        }
        /// <summary>
        /// Same as above but also sets the pointer's material; both prefab and mat are asserted to
        /// be non-null.
        /// </summary>
        public static O_PointerWithMat OverlayPointer(Vector3d position, Quaternion rotation, O_PointerWithMat prefab, Material mat)
        {
            Debug.Assert(prefab != null && mat != null);
            O_PointerWithMat pointer = overlays.NextOverlay<O_PointerWithMat>(prefab);
            pointer.SetPosition(position, rotation);
            pointer.SetMaterial(mat);
            return pointer;
        }

        /// <summary>
        /// Draws a two-sided textured quad: the vertices are duplicated, and the second copy gets
        /// flipped normals and reversed winding. Nothing is drawn when the cross product of the two
        /// sides is shorter than EPSILON².
        /// </summary>
        protected static void OverlayUVRectangle(Vector3d p1, Vector2 uv1, Vector3d p2, Vector2 uv2,
                                                 Vector3d p3, Vector2 uv3, Vector3d p4, Vector2 uv4,
                                                 Material mat)
        {
            Vector3d normal = Vector3d.Cross(p3 - p1, p2 - p1);
            double mag = normal.magnitude;
            if(mag < EPSILON * EPSILON)
                return;                                                 // too small
            Vector3 unit_normal = (Vector3)(normal/mag);
            Mesh mesh = OverlayMesh(mat);
            mesh.vertices = new Vector3[]{(Vector3)p1, (Vector3)p2, (Vector3)p3, (Vector3)p4,
                                          (Vector3)p1, (Vector3)p2, (Vector3)p3, (Vector3)p4};
            mesh.normals = new Vector3[]{unit_normal, unit_normal, unit_normal, unit_normal, -unit_normal, -unit_normal, -unit_normal, -unit_normal};
            mesh.uv = new Vector2[]{uv1, uv2, uv3, uv4, uv1, uv2, uv3, uv4};
            mesh.triangles = new int[] { 0,1,2, 0,2,3,  4,6,5, 4,7,6 };
        }

        // ============================================================ 

        public static Color GetMaterialColor(Material mat)
        {
            // Falls back to gray for shaders without _Color, since Material.color reads that
            // property.
            if(mat.HasProperty("_Color"))
                return mat.color;
            else
                return Color.gray;
        }
        /// <summary>
        /// Returns a material 70% of the way from mat's color to black, so white becomes (0.3, 0.3,
        /// 0.3). Returns null when mat is null, so no border is drawn.
        /// </summary>
        private static Material EdgeOfPolygonMaterial(Material mat)
        {
            if(mat == null)
                return null;
            Color color = GetMaterialColor(mat);
            return Selection.GetMaterial(Color.Lerp(color, Color.black, 0.7f));
            
        }

        /// <summary>
        /// Fewer than three points draws nothing. A normal shorter than EPSILON skips the fill but
        /// still draws the border. A fill that produced no triangles returns before the border.
        /// </summary>
        public static void OverlayConvexPolygon(Vector3d[] border, Vector3 normal,
                                                Material mat, Material mat2 = null,
                                                bool includes_edges = true)
        {
            if(border.Length < 3)
                return;

            /* The normal can be zero precisely for simple geometries with only two edges
               but three vertices.  In that case, hope that (mat == null)... */
            float normal_mag = normal.magnitude;
            if(normal_mag > EPSILON)
            {
                var builder = new PolygonBuilder();
                builder.AddConvexPolygon(border, normal / normal_mag);
                if(!builder.BuildMesh(mat, mat2))
                    return;
            }

            if(includes_edges)
                OverlayLoop(border, mat: EdgeOfPolygonMaterial(mat),
                            closed: true);
        }

	    /// <summary>
	    /// Wraps the border in a temporary FaceDefinition that is not applied to the model, with
	    /// the default material on both sides. It is drawn through OverlayFace, so non-convex
	    /// outlines are triangulated. Needs at least two points.
	    /// </summary>
	    public static void OverlayPolygon(Vector3d[] border, Plane plane,
                                          Material mat,
                                          bool? sides = null)
        {
            if(border.Length < 2)
                return;

            var source = model.materials.GetDefaultMaterial();
            var bordl = new FaceDefinition.Loop(border);
            var face = new FaceDefinition(0, bordl, null, plane, source, source,
                                          apply_info_to_model: false);
            OverlayFace(face, mat, null, sides, null);
        }

        /// <summary>
        /// Splits the quad along p1–p3 into two triangles, so p1..p4 must go around the quad in
        /// order. The optional edge batch gets the four sides.
        /// </summary>
        public static void OverlayRectangle(O_InstancedFaces oif,
                                            Vector3d p1, Vector3d p2, Vector3d p3, Vector3d p4,
                                            O_InstancedEdges oie = null)
        {
            oif.Add(p1, p2, p3);
            oif.Add(p1, p3, p4);
            if(oie != null)
            {
                oie.Add(p1, p2);
                oie.Add(p2, p3);
                oie.Add(p3, p4);
                oie.Add(p4, p1);
            }
        }

        /// <summary>
        /// Fans triangles from border[0], matching the convex border the name expects; the optional
        /// edge batch gets the closed outline.
        /// </summary>
        public static void OverlayConvexPolygon(O_InstancedFaces oif,
                                                Vector3d[] border,
                                                O_InstancedEdges oie = null)
        {
            Vector3d p1 = border[0];
            for(int i = 2; i < border.Length; ++i)
                oif.Add(p1, border[i-1], border[i]);
            if(oie != null)
                OverlayLoop(oie, border);
        }

        /// <summary>
        /// Builds all six faces as two-sided slabs in one mesh. With includes_edges, each face
        /// outline is also drawn in the darkened color as the face is added.
        /// </summary>
        public static void OverlayBox(NotAlignedBounds nabounds, Material mat, Material mat2 = null,
                                      bool includes_edges = true)
        {
            var border_mat = includes_edges ? EdgeOfPolygonMaterial(mat) : null;
            var builder = new PolygonBuilder();
            builder.AddBox(nabounds, border_mat);
            builder.BuildMesh(mat, mat2);
        }

        /// <summary>
        /// Each pass rotates (dx, dy, dz), so every half-extent vector once points across a face
        /// pair. The inner loop draws the face at +dx, then flips dx for the opposite face, giving
        /// six quads each with UVs 0–1.
        /// </summary>
        public static void OverlayUVBox(NotAlignedBounds nabounds, Material mat)
        {
            Vector3d center = (Vector3d)nabounds.center;
            Vector3d dx = (Vector3d)nabounds.dx;
            Vector3d dy = (Vector3d)nabounds.dy;
            Vector3d dz = (Vector3d)nabounds.dz;
            for(int dim = 0; dim < 3; ++dim)
            {
                Vector3d tmp = dx;
                dx = dy;
                dy = dz;
                dz = tmp;
                // size = dx, U = dy, V = dz

                for(int i = 0; i < 2; ++i)
                {
                    OverlayUVRectangle(center + dx - dy - dz, new Vector2(0.0f, 0.0f),
                                       center + dx - dy + dz, new Vector2(0.0f, 1.0f),
                                       center + dx + dy + dz, new Vector2(1.0f, 1.0f),
                                       center + dx + dy - dz, new Vector2(1.0f, 0.0f),
                                       mat);
                    dx = -dx;
                }
            }
        }

        /// <summary>
        /// Same rotation scheme as OverlayUVBox, but the six quads go into an instanced face batch.
        /// </summary>
        public static void OverlayBox(O_InstancedFaces oif, NotAlignedBounds nabounds)
        {
            Vector3d center = (Vector3d)nabounds.center;
            Vector3d dx = (Vector3d)nabounds.dx;
            Vector3d dy = (Vector3d)nabounds.dy;
            Vector3d dz = (Vector3d)nabounds.dz;
            for(int dim = 0; dim < 3; ++dim)
            {
                Vector3d tmp = dx;
                dx = dy;
                dy = dz;
                dz = tmp;
                // size = dx, U = dy, V = dz

                for(int i = 0; i < 2; ++i)
                {
                    OverlayRectangle(oif, center + dx - dy - dz,
                                     center + dx - dy + dz, center + dx + dy + dz,
                                     center + dx + dy - dz);
                    dx = -dx;
                }
            }
        }

        public static void OverlayBoxEdges(Bounds bounds, Material mat, float thickness,
                                           bool use_uv = false, bool for_removal = false)
        {
            // An axis-aligned Bounds is wrapped with the identity transform.
            OverlayBoxEdges(new NotAlignedBounds(bounds, Matrix4x4.identity), mat, thickness, use_uv, for_removal);
        }

        /// <summary>
        /// Each of the three passes draws the four edges parallel to the current dx, one per sign
        /// combination of dy and dz, then rotates the vectors: twelve edges in all.
        /// </summary>
        public static void OverlayBoxEdges(NotAlignedBounds nabounds, Material mat, float thickness,
                                           bool use_uv = false, bool for_removal = false)
        {
            Vector3d center = (Vector3d)nabounds.center;
            Vector3d dx = (Vector3d)nabounds.dx;
            Vector3d dy = (Vector3d)nabounds.dy;
            Vector3d dz = (Vector3d)nabounds.dz;
            for(int dim = 0; dim < 3; ++dim)
            {
                OverlayEdge(center + dx - dy - dz, center - dx - dy - dz, mat, thickness, use_uv, for_removal);
                OverlayEdge(center + dx - dy + dz, center - dx - dy + dz, mat, thickness, use_uv, for_removal);
                OverlayEdge(center + dx + dy - dz, center - dx + dy - dz, mat, thickness, use_uv, for_removal);
                OverlayEdge(center + dx + dy + dz, center - dx + dy + dz, mat, thickness, use_uv, for_removal);
                Vector3d tmp = dx;
                dx = dy;
                dy = dz;
                dz = tmp;
                // size = dx, U = dy, V = dz
            }
        }

        /// <summary>
        /// The same twelve edges, appended to an instanced batch.
        /// </summary>
        public static void OverlayBoxEdges(O_InstancedEdges oie, NotAlignedBounds nabounds)
        {
            Vector3d center = (Vector3d)nabounds.center;
            Vector3d dx = (Vector3d)nabounds.dx;
            Vector3d dy = (Vector3d)nabounds.dy;
            Vector3d dz = (Vector3d)nabounds.dz;
            for(int dim = 0; dim < 3; ++dim)
            {
                OverlayEdge(oie, center + dx - dy - dz, center - dx - dy - dz);
                OverlayEdge(oie, center + dx - dy + dz, center - dx - dy + dz);
                OverlayEdge(oie, center + dx + dy - dz, center - dx + dy - dz);
                OverlayEdge(oie, center + dx + dy + dz, center - dx + dy + dz);
                Vector3d tmp = dx;
                dx = dy;
                dy = dz;
                dz = tmp;
                // size = dx, U = dy, V = dz
            }
        }

        public static void OverlayBoxEdges(O_InstancedBoxEdges oib, NotAlignedBounds nabounds)
        {
            oib.Add(nabounds);
        }

        /// <summary>
        /// Triangulates the outline and holes in the face's 2D plane coordinates, maps the points
        /// back to 3D and optionally through transform. It then builds a slab: one copy of the
        /// points offset by −half thickness with −normal, and one offset by +half thickness with
        /// +normal.
        /// </summary>
        public static void OverlayFace(FaceDefinition face_def, Material mat, Material mat2 = null,
                                       bool? sides = null, GeomGroup.ComputeUV tex_uv = null,
                                       Matrix4x4d? transform = null)
        {
            var trgl = new Triangulator4(face_def.ReduceOnPlane(face_def.loop));
            if(face_def.holes != null)
                foreach(var hole in face_def.holes)
                    trgl.AddHole(face_def.ReduceOnPlane(hole));
            var trgl_tris = trgl.Triangulate();
            var points = face_def.UnreduceFromPlane(trgl.GetPoints());
            
            if(transform.HasValue)
            {
                var matrix = (Matrix4x4)transform.Value;
                for(int i = 0; i < points.Length; ++i)
                    points[i] = matrix.MultiplyPoint(points[i]);
            }

            var new_points = new List<Vector3>();
            var new_normals = new List<Vector3>();
            Vector3 normal = (Vector3)face_def.plane.normal;
            normal.Normalize();
            Vector3 half_thick = normal * PolygonBuilder.PolygonThickness;
            foreach(Vector3 x in points)
            {
                new_points.Add(x - half_thick);
                new_normals.Add(-normal);
            }
            int num_vertices = new_points.Count;
            foreach(Vector3 x in points)
            {
                new_points.Add(x + half_thick);
                new_normals.Add(normal);
            }

            // The second copy reuses each triangle shifted by num_vertices with its last two
            // indices swapped, so it winds the other way. Two triangles over n points give twelve
            // indices, the last six referencing n and above.
            int num_indices = trgl_tris.Length;
            int[] new_indices = new int[num_indices * 2];
            for(int i = 0; i < num_indices; i += 3)
            {
                new_indices[i] = trgl_tris[i];
                new_indices[i+1] = trgl_tris[i+1];
                new_indices[i+2] = trgl_tris[i+2];
                new_indices[num_indices  + i] = trgl_tris[i] + num_vertices;
                new_indices[num_indices+1+i] = trgl_tris[i+2] + num_vertices;
                new_indices[num_indices+2+i] = trgl_tris[i+1] + num_vertices;
            }

            // sides hides one copy by collapsing each of its triangles to a single repeated index.
            // true collapses the first (−normal) copy, false the second (+normal) copy, and null
            // keeps both.
            if(sides != null)
            {
                int start = sides.Value ? 0 : num_indices;
                for(int i = 0; i < num_indices; i += 3)
                {
                    int i0 = new_indices[start+i];
                    new_indices[start+i+1] = i0;
                    new_indices[start+i+2] = i0;
                }
            }

            Mesh mesh = OverlayMesh(mat, mat2);
            MeshMaker.SetVerticesAndIndexFormat(mesh, new_points);
            mesh.SetNormals(new_normals);

            if(tex_uv != null)
            {
                var new_uvs = new List<Vector2>();
                foreach(Vector3 x in new_points)
                {
                    // The texture callback gets the same point as both arguments; its result is
                    // stored as a Vector2, dropping any z.
                    Vector3 uv = tex_uv(x, x);
                    new_uvs.Add(uv);
                }
                CheckFinite.Check(new_uvs);
                mesh.SetUVs(0, new_uvs);
            }

            mesh.SetTriangles(new_indices, 0, calculateBounds : true);
        }

        public static void OverlayFace(O_InstancedFaces oi, FaceDefinition face_def)
        {
            OverlayFace(oi.Add, face_def);
        }
        public static void OverlayFace(O_InstancedSelFaces oi, FaceDefinition face_def)
        {
            OverlayFace(oi.Add, face_def);
        }
        /// <summary>
        /// Triangulates like the slab version, but hands each triangle once to the batch's add
        /// method, with no thickness or second side.
        /// </summary>
        private static void OverlayFace(System.Action<Vector3, Vector3, Vector3> add, FaceDefinition face_def)
        {
            var trgl = new Triangulator4(face_def.ReduceOnPlane(face_def.loop));
            if(face_def.holes != null)
                foreach(var hole in face_def.holes)
                    trgl.AddHole(face_def.ReduceOnPlane(hole));
            var trgl_tris = trgl.Triangulate();
            var points = face_def.UnreduceFromPlane(trgl.GetPoints());
            
            int num_indices = trgl_tris.Length;
            for(int i = 0; i < num_indices; i += 3)
                add(points[trgl_tris[i]], points[trgl_tris[i + 1]], points[trgl_tris[i + 2]]);
        }

        /// <summary>
        /// Takes the next reusable mesh overlay from the active list, tags it for removal if asked,
        /// and returns a fresh mesh with one or two materials. Needs an active overlay list.
        /// </summary>
        public static Mesh OverlayMesh(Material mat, Material mat2 = null, bool for_removal = false)
        {
            O_Mesh mesh_prefab = overlays.NextOverlay<O_Mesh>(selection.emptyMeshPrefab);
            mesh_prefab.overlay_for_removal = for_removal;
            return mesh_prefab.NewMesh(mat, mat2);
        }

        /// <summary>
        /// Takes the next instanced overlay of the prefab's type, sets its material and removal
        /// flag, and opens it for Add calls.
        /// </summary>
        public static T OverlayInstanced<T>(T prefab, Material mat, bool for_removal = false)
            where T : O_Instanced
        {
            var oi = overlays.NextOverlay<T>(prefab);
            oi.overlay_for_removal = for_removal;
            oi.material = mat;
            oi.StartAdding();
            return oi;
        }

        /// <summary>
        /// Fills the face, then outlines the outer loop and each hole in a darker shade of mat.
        /// </summary>
        public static void OverlayGeneralPolygon(FaceDefinition face_def, Material mat,
                                                 Material mat2 = null, float thickness = 0f)
        {
            OverlayFace(face_def, mat, mat2);
            OverlayGeneralPolygonBorder(face_def, mat, thickness);
        }

        public static void OverlayGeneralPolygon(O_InstancedFaces oif, O_InstancedEdges oie,
                                                 FaceDefinition face_def)
        {
            OverlayFace(oif, face_def);
            OverlayGeneralPolygonBorder(oie, face_def);
        }

        public static void OverlayGeneralPolygonBorder(FaceDefinition face_def,
                                                        Material mat, float thickness = 0f,
                                                        bool for_removal = false)
        {
            /* The border is drawn with a darker version of 'mat'. */
            var matb = Selection.GetMaterial(Color.Lerp(GetMaterialColor(mat), Color.black, 0.7f));

            // Holes get the same material and thickness as the outer loop; every loop is drawn
            // closed.
            OverlayLoop(face_def.loop, matb, thickness : thickness, for_removal : for_removal);
            if(face_def.holes != null)
                foreach(var hole in face_def.holes)
                    OverlayLoop(hole, matb, thickness : thickness, for_removal : for_removal);
        }

        /// <summary>
        /// Instanced outline: the outer loop, then each hole, each closed.
        /// </summary>
        public static void OverlayGeneralPolygonBorder(O_InstancedEdges oi, FaceDefinition face_def)
        {
            OverlayLoop(oi, face_def.loop);
            if(face_def.holes != null)
                foreach(var hole in face_def.holes)
                    OverlayLoop(oi, hole);
        }

        /// <summary>
        /// Formats a model distance in meters in the model's length format. It prefixes "~ " when
        /// use_tilde_if_not_precise is set and the shown digits are not within EPSILON of a whole
        /// number of the last shown unit.
        /// </summary>
        protected static string Distance2Text(double distance,
                                              bool use_tilde_if_not_precise = true,
                                              bool extra_precision = false)
        {
            double digits;
            string tx;

            switch(model.length_format)
            {
            case Model.LengthFormat.Engineering:
                // Decimal feet. 0.9144 gives exactly 3 and prints 3'. 1.0 gives 3.2808 → 3.28',
                // and because 328.08 hundredths is not whole it becomes ~ 3.28'.
                double f = distance / 0.3048;
                if(System.Math.Abs(f - (int)(f+0.5)) < EPSILON)
                    return string.Format("{0:F0}'", f);
                tx = string.Format(extra_precision ? "{0:F3}'" : "{0:F2}'", f);
                digits = f * (extra_precision ? 1000 : 100);
                break;

            case Model.LengthFormat.Architectural:
            case Model.LengthFormat.Fractional:
                // Counts eighths of an inch and rounds; the low three bits pick the fraction
                // glyph. 0.4 gives 125.98 → 126 eighths, so remainder 6 is ¾ and there are 15
                // whole inches. That shows as 15 ¾'' in fractional and 1' 3 ¾'' in architectural,
                // with a tilde since 125.98 is not whole.
                digits = 8.0 * (distance / 0.0254);
                int inches_totsmall = (int)(digits + 0.5);     // 8 =  smallest fraction
                string stx;
                switch(inches_totsmall & 7)
                {
                case 1: stx = " ⅛"; break;
                case 2: stx = " ¼"; break;
                case 3: stx = " ⅜"; break;
                case 4: stx = " ½"; break;
                case 5: stx = " ⅝"; break;
                case 6: stx = " ¾"; break;
                case 7: stx = " ⅞"; break;
                default: stx = ""; break;
                }
                int inches_tot = inches_totsmall / 8;
                int feet = 0;
                if(model.length_format == Model.LengthFormat.Architectural)
                {
                    feet = inches_tot / 12;
                    inches_tot %= 12;
                }
                // Four trailing spaces are appended when there is no fraction glyph.
                string tspace = stx == "" ? "    " : "";
                if(feet == 0)
                    tx = string.Format("{0}{1}''{2}", inches_tot, stx, tspace);
                else
                    tx = string.Format("{0}' {1}{2}''{3}", feet, inches_tot, stx, tspace);
                break;

            default:
                // Metric. One meter and up prints meters with two or three decimals; below that,
                // whole millimeters. 0.1234 gives 123.4 mm → ~ 123 mm.
                if(distance > 0.99999)
                {
                    tx = string.Format(extra_precision ? "{0:F3} m" : "{0:F2} m", distance);
                    digits = distance * (extra_precision ? 1000 : 100);
                }
                else
                {
                    digits = distance * 1000.0;
                    tx = string.Format("{0:F0} mm", digits);
                }
                break;
            }
            if(System.Math.Abs(digits - (int)(digits+0.5)) > EPSILON && use_tilde_if_not_precise)
                tx = "~ " + tx;

            return tx;
        }

        /// <summary>
        /// Converts square meters to square feet or square inches according to the length format
        /// and prints two decimals; 1 m² in engineering prints 10.76 ft².
        /// </summary>
        protected static string Area2Text(double area)
        {
            string tx;

            switch(model.length_format)
            {
                case Model.LengthFormat.Engineering:
                    tx = "ft"; area /= (0.3048*0.3048);
                    break;
                case Model.LengthFormat.Architectural:
                case Model.LengthFormat.Fractional:
                    tx = "in"; area /= (0.0254*0.0254);
                    break;
                default:
                    tx = "m";
                    break;
            }
            return string.Format("{0:F2} {1}²", area, tx);
        }

        protected static double OverlayDistanceKeypad(Controller other_ctrl, Vector3d p1, Vector3d p2, bool highlighted,
                                                  RecognizeNumbers.NumberRecognized on_set_number,
                                                  System.Func<double, string> distance2text = null)
        {
            O_TextHint texthint;
            // Same as the full overload, but discards the text hint.
            return OverlayDistanceKeypad(other_ctrl, p1, p2, highlighted, on_set_number, out texthint,
                                         distance2text : distance2text);
        }
        /// <summary>
        /// Shows the p1–p2 distance as a text hint between the points and returns it. hide_if_zero
        /// skips the hint (texthint null) for a distance under EPSILON, and distance2text replaces
        /// the default formatting. With a controller and a callback, the hint becomes a keypad
        /// click zone for that controller, and teleport is vetoed when SetClickZone reports true.
        /// </summary>
        protected static double OverlayDistanceKeypad(Controller other_ctrl, Vector3d p1, Vector3d p2,
                                                      bool highlighted, RecognizeNumbers.NumberRecognized on_set_number,
                                                      out O_TextHint texthint,
                                                      bool hide_if_zero=false, bool darker=false,
                                                      System.Func<double, string> distance2text = null)
        {
            double distance = Vector3d.Distance(p1, p2);
            if(hide_if_zero && System.Math.Abs(distance) < EPSILON)
            {
                texthint = null;
                return distance;
            }

            string target_value = distance2text != null ? distance2text(distance)
                                : Distance2Text(distance, use_tilde_if_not_precise : true,
                                                extra_precision : false);
            texthint = OverlayTextHint(p1, p2, highlighted, target_value, darker: darker);
            if(other_ctrl != null && on_set_number != null)
                if(DistanceKeypad.SetClickZone(other_ctrl, PressDown(other_ctrl), texthint, distance, on_set_number))
                    other_ctrl_can_teleport = false;
            return distance;
        }

        protected static O_TextHint OverlayTextHint(Vector3d p1, Vector3d p2, bool highlighted,
                                                          string text,
                                                          Vector3? pcenter=null,
                                                          bool from_near_headset=false,
                                                          bool darker=false)
        {
            /* Sets up a text hint between the points p1 and p2. */

            var texthint = overlays.NextOverlay<O_TextHint>(selection.textHintPrefab);
            // Style index passed to the hint: 2 when highlighted, else 4 when darker, else 1;
            // highlighted takes precedence over darker.
            int from = highlighted ? 2 : darker ? 4 : 1;
            texthint.SetPositionAndText((Vector3)p1, (Vector3)p2, from, text, pcenter, from_near_headset);
            return texthint;
        }

        /// <summary>
        /// Flashes the feature in the color and registers it as the controller's hover selection
        /// for the popup menu.
        /// </summary>
        protected void FlashFlat(Controller ctrl, Selection.Select closest, Color color)
        {
            closest.Flash(color);
            ToolPopupMenu.AddHoverSelection(ctrl, closest);
        }

        private static void OverlayDone(Controller[] controllers)
        {
            // Runs the deferred callbacks before closing the list, because they add overlays and
            // depend on all guides recorded this frame. Then it sends hints, and refreshes the
            // selection display only on a color or version change.
            if(overlay_finished != null)
            {
                overlay_finished();
                overlay_finished = null;
            }
            overlays.Done();

            foreach(var ctrl in controllers)
                SendCustomHint(ctrl);

            if(overlay_selection_color != last_selection_color || selection.currently_selected.Version != last_selection_version)
                UpdateSelectionDisplay();
        }
        public static void UpdateSelectionDisplay()
        {
            // Draws the selection into its own OverlayList by swapping it into the global overlays
            // field, since FlashSelection draws through the shared helpers. Locked items use
            // LOCKED_GROUP_COLOR. With a clear color or an empty selection, the list is destroyed
            // instead.
            if(overlay_selection_color != Color.clear && selection.currently_selected.Count > 0)
            {
                if(selection_overlays == null)
                    selection_overlays = new OverlayList("Selection");

                var saved = overlays;
                overlays = selection_overlays;
                overlays.Start();

                var color = new Selection.Select.InstancedSelection
                            { color = overlay_selection_color };
                var locked_color = new Selection.Select.InstancedSelection
                                    { color = Selection.LOCKED_GROUP_COLOR };
                foreach(var x in selection.currently_selected)
                    if(x.IsLocked())
                        x.FlashSelection(ref locked_color);
                    else
                        x.FlashSelection(ref color);

                overlays.Done();
                overlays = saved;

                // A new tag object signals a rebuilt display to anything comparing references.
                selection_overlays_tag = new object();
            }
            else
            {
                if(selection_overlays != null)
                {
                    selection_overlays.Destroy();
                    selection_overlays = null;
                    selection_overlays_tag = new object();
                }
            }
            last_selection_color = overlay_selection_color;
            last_selection_version = selection.currently_selected.Version;
        }

        /// <summary>
        /// Serializable selection message sent over the network: cmd defaults to "selection", and
        /// id_list and v hold the ids and vectors each selected item pushes, the vectors converted
        /// by KApplyGeometry.Vec3a.
        /// </summary>
        [System.Serializable]
        public class KSelection { public string cmd="selection"; public int[] id_list; public double[] v; }
        private static void SendSelectionUpdateToSketchup()
        {
            // Re-checks the version, since several sends may be queued before one runs; the
            // version is recorded before sending.
            if(selection.currently_selected.Version == selection.version_selection_in_sketchup)
                return;
            selection.version_selection_in_sketchup = selection.currently_selected.Version;

            List<int> id_list = new List<int>();
            List<Vector3d> vl = new List<Vector3d>();
            // Each selected item appends its ids and vectors. Everything goes out as one
            // operation, with false as the second argument of ExecuteOperations.
            foreach(var x in selection.currently_selected)
                x.PushUpdate(id_list, vl);

            // one op, we don't merge several with a 'list'
            var ops = new List<object>();
            ops.Add(new KSelection{ id_list=id_list.ToArray(),
                                    v=KApplyGeometry.Vec3a(vl) });
            SceneLoader.Get<NetworkConn>().ExecuteOperations(ops, false);
        }

		public static OverlayList GetOverlays()
		{
			// The live overlay list; null while overlays are inactive.
			return overlays;
		}
		public static OverlayList GetSelectionOverlays()
		{
			return selection_overlays;
		}

        public static void SerializeOverlays(ISerialization ser)
		{
			// Serializes the shared overlays, then lets the tool in use add its own.
			if(overlays != null)
				overlays.SerializeOverlays(ser);
			if(follow_tb != null)
				follow_tb.SerializeExtraOverlays(ser);
		}
        public static void SerializeSelectionOverlays(ISerialization ser)
        {
            if(selection_overlays != null)
                selection_overlays.SerializeOverlays(ser);
        }

        // ------------------------------------------------------------

        private static void ControllersUpdate(Controller[] controllers)
        {
            // Per-frame entry point, registered with the selection UI by ActivateOverlays.
            UnityEngine.Profiling.Profiler.BeginSample("ToolBase.ControllersUpdate");

            // A double-click candidate is dropped as soon as its controller drifts away from the
            // first press.
            if(doubleclick_ctrl != null &&
               Vector3.Distance(doubleclick_origin, doubleclick_ctrl.position) > DISTANCE_DBLCLICK_MIN)
                doubleclick_ctrl = null;

            // The next-frame pressing mask starts with every bit set and clears the bit of each
            // controller whose trigger is up. Held triggers keep their bit, so PressDown fires
            // only on the frame a trigger goes down.
            other_ctrl_can_teleport = false;
            pressing_status_next_frame = -1;
            foreach(var ctrl in controllers)
                if(!ctrl.triggerPressed)
                    pressing_status_next_frame &= ~(1 << ctrl.index);

            ToolPopupMenu.ClearHoverSelections();
            OverlayStart();

            // Idle: each controller's tool hovers in turn. The first that returns true starts the
            // action and stops the loop, which also cancels the idle-controller input points.
            if(clicking_status == 0)
            {
                bool any_input_point_hint = false;
                Controller idle_ctrl = null;
                Selection.Select idle_ctrl_closest = null;
                called_laserfinder_raytrace = false;

                foreach(var ctrl in controllers)
                {
                    var tb = GetToolBaseForController(ctrl);
                    if(tb == null)
                        continue;

                    if(!tb.WorksWithConnection())
                        HandleHoverNotConnected(ctrl);
                    else
                    {
                        // These flags are reset before each HandleHover, so they reflect only that
                        // controller's call.
                        called_custom_hint_and_input_point = false;
                        called_find_closest = null;
                        if(tb.HandleHover(ctrl))
                        {
                            StartUsingTool(tb, ctrl);
                            any_input_point_hint = false;
                            break;
                        }
                        // A controller whose tool showed an input-point hint marks the frame. Any
                        // other controller counts as idle and keeps its last FindClosest result,
                        // possibly null. With several idle controllers, the last one is kept.
                        if(called_custom_hint_and_input_point)
                            any_input_point_hint = true;
                        else
                        {
                            idle_ctrl = ctrl;
                            idle_ctrl_closest = called_find_closest;
                        }
                    }
                }
                // When one controller is hinting and another is idle, the idle one may materialize
                // input points by hovering, unless a laser-finder raytrace ran this frame.
                if(any_input_point_hint && idle_ctrl != null && !called_laserfinder_raytrace)
                    AddOtherInputPointsForHover(idle_ctrl, idle_ctrl_closest);
            }
            else if(follow_ctrl == null)
            {
                // A nonzero click state with no controller to follow is cancelled through the
                // selection UI.
                tsel_ui.ToolCancel();
            }
            else
            {
                // Action in progress: the click state is updated first, then locked_using_tb is
                // cleared, so the tool must renew it during this frame's HandleDrag.
                var tb = follow_tb;
                if(tb == null)
                    clicking_stat_event.TurnOff();
                TrackMovements(controllers, tb);
                locked_using_tb = null;
                var other_ctrl = OtherController(follow_ctrl, controllers);

                if(clicking_status == 0)
                {
                    // The action just finished, so click mode is left. The action is accepted if
                    // the follow controller is still present and the connection allows it,
                    // otherwise cancelled. An accept may restart tracking if
                    // ContinueDragAfterAccept asks for it.
                    LeaveClickMode();
                    if(tb != null)
                    {
                        if(controllers.Contains(follow_ctrl) && tb.WorksWithConnection())
                        {
                            string stat_name = tb.GetStatToolName();
                            tb.HandleAccept();
                            if(tb.ContinueDragAfterAccept(follow_ctrl, other_ctrl))
                                InitiateTracking(tb, follow_ctrl);
                            else
                                clicking_stat_event.Fire(stat_name);
                        }
                        else
                            tb.Cancel();
                    }
                }
                else if(tb != null)
                {
                    if(tb.WorksWithConnection())
                    {
                        // With no teleport running, the other controller may start one only in
                        // state 3. With a teleport running, the ring from
                        // GetBlinkingTeleportRing(1f) is drawn on that controller, and HandleDrag
                        // gets null so the tool ignores it.
                        if(other_ctrl_is_teleporting == null)
                        {
                            other_ctrl_can_teleport = other_ctrl != null && clicking_status == 3;
                        }
                        else if(other_ctrl != null)
                        {
                            O_Pointer ring = T_Teleport.GetBlinkingTeleportRing(1f);
                            OverlayPointer(GetPos(other_ctrl), GetRot(other_ctrl), ring);
                            other_ctrl = null;
                        }

                        tb.HandleDrag(follow_ctrl, other_ctrl);

                        // After HandleDrag, which may have vetoed it, a permitted teleport shows
                        // the ring from GetBlinkingTeleportRing(0.5f). A running teleport forces
                        // the flag back on, so OtherCtrlTeleportAction keeps driving it.
                        if(other_ctrl_can_teleport)
                        {
                            O_Pointer ring = T_Teleport.GetBlinkingTeleportRing(0.5f);
                            OverlayPointer(GetPos(other_ctrl), GetRot(other_ctrl), ring);
                        }
                        else if(other_ctrl_is_teleporting != null)
                        {
                            other_ctrl_can_teleport = true;
                        }
                    }
                    else
                        HandleHoverNotConnected(follow_ctrl);
                }
            }

            // Runs after all tool code, so any veto set this frame applies; OverlayDone then runs
            // the deferred overlays and sends hints.
            OtherCtrlTeleportAction(follow_ctrl, controllers);
            OverlayDone(controllers);

            // follow_tb survives only while an action is in progress.
            if(clicking_status == 0)
                follow_tb = null;

            // Each new press records a double-click candidate after the tools have run. A tool can
            // then detect a second press of the same controller within the delay through
            // PressDownDoubleClick.
            foreach(var ctrl in controllers)
                if(PressDown(ctrl))
                {
                    next_doubleclick_time = BaroqueUI.Timed.time + DOUBLE_CLICK_DELAY;
                    doubleclick_origin = ctrl.position;
                    doubleclick_ctrl = ctrl;
                }
            // Commits the pressing mask; RepeatPressDownNextFrame may have cleared bits during the
            // frame.
            pressing_status = pressing_status_next_frame;

            UnityEngine.Profiling.Profiler.EndSample();
        }

        /// <summary>
        /// While an action is in progress, its tool answers for every controller. Otherwise a
        /// controller's local tool is used, then the tool selected for it in the UI.
        /// </summary>
        public static ToolBase GetToolBaseForController(Controller ctrl)
        {
            var tb = GetCurrentlyUsedTool();
            if(tb != null)
                return tb;
            var local_tool = LocalTool.FromController(ctrl);
            if(local_tool != null)
                return local_tool.FetchLocalToolBase(ctrl);
            return tsel_ui.GetTool(ctrl);
        }

        /// <summary>
        /// Drives a teleport on the non-following controller. It cancels the teleport when it is
        /// not allowed or no other controller exists, and starts one on a fresh trigger press if a
        /// T_Teleport tool exists. It feeds the teleport while the trigger is held (cancelling when
        /// HandleTeleport returns false) and accepts it on release.
        /// </summary>
        private static void OtherCtrlTeleportAction(Controller follow_ctrl, Controller[] controllers)
        {
            if(!other_ctrl_can_teleport)
            {
                CancelOtherCtrlTeleport();
                return;
            }
            var other_ctrl = OtherController(follow_ctrl, controllers);
            if(other_ctrl == null)
            {
                CancelOtherCtrlTeleport();
                return;
            }
            if(other_ctrl_is_teleporting == null)
            {
                if(!PressDown(other_ctrl))
                    return;
                other_ctrl_is_teleporting = FindTool<T_Teleport>();
                if(other_ctrl_is_teleporting == null)
                    return;
                other_ctrl_is_teleporting.StartTeleport(other_ctrl);
            }
            if(other_ctrl.triggerPressed)
            {
                if(!other_ctrl_is_teleporting.HandleTeleport(other_ctrl))
                    CancelOtherCtrlTeleport();
            }
            else
            {
                other_ctrl_is_teleporting.AcceptTeleport();
                other_ctrl_is_teleporting = null;
            }
        }

        /// <summary>
        /// Draws the can't-use pointer and explains why in the hint (a remote cloud model or no
        /// connection). It also clears the selection on every frame this applies.
        /// </summary>
        private static void HandleHoverNotConnected(Controller ctrl)
        {
            OverlayPointer(GetPos(ctrl), GetRot(ctrl), selection.cantUseToolPrefab);
            CustomHint(ctrl, SceneLoader.Get<NetworkConn>().IsConnectedRemotely()
                             ? "cloud models cannot be edited" : "(not connected)");
            selection.ClearSelection();
        }

        /// <summary>
        /// Delegates to the snap-distance sphere overlay, using the active list.
        /// </summary>
        public static void OverlaySphereAtRadius(Vector3d center, double radius)
        {
            O_SnapDistance.OverlaySnapDistance(overlays, center, radius);
        }

        /// <summary>
        /// Starts following ctrl: state 1 if its trigger is held, otherwise 4 (wait until all
        /// triggers are up). Resets any lock and makes the settings dialog transparent unless the
        /// tool is a PopupDialogTool; LeaveClickMode undoes that.
        /// </summary>
        private static void InitiateTracking(ToolBase tb, Controller ctrl)
        {
            follow_ctrl = ctrl;
            track_start_time = BaroqueUI.Timed.unscaledTime;
            initial_ctrl_position = ctrl.position;
            clicking_status = ctrl.triggerPressed ? 1 : 4;
            follow_tb = tb;
            locked_using_tb = null;
            LockableInputPointSetting.Reset();
            if(!(tb is PopupDialogTool))
                PopupDialogsContainer.ReplaceMaterialWithTransparent<SettingsDialog>(true);
        }

        /// <summary>
        /// With wait_for_press_and_release, the action waits in state 5 for a press, which moves it
        /// to state 2; it then ends on release.
        /// </summary>
        public static void StartUsingTool(ToolBase tb, Controller ctrl, bool wait_for_press_and_release = false)
        {
            InitiateTracking(tb, ctrl);
            if(wait_for_press_and_release)
                clicking_status = 5;
            clicking_stat_event.Rearm();
        }

        /// <summary>
        /// Chooses the touchpad highlight. It is almost hidden while updates are suspended, and
        /// shows cancel during an action. When tools are active and the menu can show, it is the
        /// tool's own choice; otherwise it is plain.
        /// </summary>
        public static CustomizeController.ETouchpadHighlight IsCurrentlyTracking(Controller ctrl)
        {
            if(ControllersUpdateWasSuspended())
                return CustomizeController.ETouchpadHighlight.AlmostHiddenController;
            if(clicking_status != 0)
                return CustomizeController.ETouchpadHighlight.Cancel;
            if(tsel_ui.tools_activated && tsel_ui.CanShowMenuNow())
            {
                var tb = GetToolBaseForController(ctrl);
                if(tb == null)
                    return CustomizeController.ETouchpadHighlight.MenuIcon;
                return tb.TouchpadHighlight(ctrl);
            }
            return CustomizeController.ETouchpadHighlight.Plain;
        }

        public static bool ShouldShowMenuButton(Controller ctrl)
        {
            // The menu button shows only when tools are active and the controller's tool allows
            // it.
            if(!tsel_ui.tools_activated)
                return false;
            var tb = GetToolBaseForController(ctrl);
            return tb != null && tb.EnableMenuButton();
        }

        private static void TrackMovements(Controller[] controllers, ToolBase tb = null)
        {
            // A tool that called ContinueLockingUsingTool on the previous frame keeps the state at
            // 4, whatever the triggers do.
            if(locked_using_tb != null && locked_using_tb == tb)
            {
                clicking_status = 4;
                return;
            }
            switch(clicking_status)
            {
            // Held trigger: becomes a drag after enough movement or time. Released first: a click,
            // moving to state 3 unless there is no tool or the tool stops on release.
            case 1:
                if(follow_ctrl.triggerPressed)
                {
                    if(Vector3.Distance(initial_ctrl_position, follow_ctrl.position) > DISTANCE_MOVEMENT_MIN ||
                       BaroqueUI.Timed.unscaledTime - track_start_time > DISTANCE_MOVEMENT_TIME)
                        clicking_status = 2;
                }
                else
                {
                    clicking_status = 3;
                    if(tb == null || tb.AlwaysStopAfterTriggerRelease())
                        clicking_status = 0;
                }
                break;

            // A drag ends when the trigger is released.
            case 2:
                if(!follow_ctrl.triggerPressed)
                    clicking_status = 0;
                break;

            // Trigger-up following ends on the next press of follow_ctrl, or of any controller if
            // the tool drags with both.
            case 3:
                if(tb != null && tb.DragClickBothControllers())
                {
                    foreach(var ctrl in controllers)
                        if(ctrl.triggerPressed)
                            clicking_status = 0;
                }
                else if(follow_ctrl.triggerPressed)
                    clicking_status = 0;
                break;

            // Waits until no trigger is held, then continues as state 3.
            case 4:
                if(controllers.All(ctrl => !ctrl.triggerPressed))
                    clicking_status = 3;
                break;

            // Waits for a press, which becomes a drag.
            case 5:
                if(follow_ctrl.triggerPressed)
                    clicking_status = 2;
                break;
            }
        }

        /// <summary>
        /// Call every frame during HandleDrag to force state 4 on the next frame.
        /// </summary>
        protected void ContinueLockingUsingTool()
        {
            locked_using_tb = this;
        }

        /// <summary>
        /// Cancels and forgets the tool currently followed, if there is one.
        /// </summary>
        public static void CancelFollowTool()
        {
            if(follow_tb != null)
            {
                follow_tb.Cancel();
                follow_tb = null;
            }
        }

        /// <summary>
        /// Reads the stat name first, then leaves click mode (restoring hidden geometry and
        /// dialogs) before HandleCancel. It then clears the double-click candidate, the input-point
        /// timers and the lock, and fires the cancelled event.
        /// </summary>
        public void Cancel()
        {
            string stat_name = GetStatToolName();
            LeaveClickMode();
            clicking_status = 0;
            HandleCancel();
            doubleclick_ctrl = null;
            input_point_candidates = null;
            LockableInputPointSetting.Reset();
            clicking_stat_event.Fire(stat_name + " cancelled");
        }

        public static Controller GetControllerUsingTool()
        {
            // Null while idle.
            if(clicking_status == 0)
                return null;
            return follow_ctrl;
        }

        public static ToolBase GetCurrentlyUsedTool()
        {
            // Null while idle, even if follow_tb is still set.
            if(clicking_status == 0)
                return null;
            return follow_tb;
        }

        private static void CancelOtherCtrlTeleport()
        {
            // Cancels and forgets a running other-controller teleport.
            if(other_ctrl_is_teleporting != null)
            {
                other_ctrl_is_teleporting.CancelTeleport();
                other_ctrl_is_teleporting = null;
            }
        }

        /// <summary>
        /// Undoes everything tied to an action. It shows temporarily hidden geometry, removes
        /// controller text, and stops any teleport and number listening. It also closes a temporary
        /// dialog and restores the settings dialog material.
        /// </summary>
        private static void LeaveClickMode()
        {
            ShowAllGeometry();
            RemoveTextOnControllers();
            CancelOtherCtrlTeleport();
            SceneLoader.Get<RecognizeNumbers>().StopListening();
            PopupDialog.CloseExistingTemporaryDialog();
            PopupDialogsContainer.ReplaceMaterialWithTransparent<SettingsDialog>(false);
        }

        protected static void StartListening(RecognizeNumbers.NumbersRecognized callback)
        {
            // Forwards the callback to the number recognizer.
            SceneLoader.Get<RecognizeNumbers>().StartListening(callback);
        }

        protected static void StartListening(RecognizeNumbers.NumberRecognized callback)
        {
            // Adapts a single-value callback by dropping the second recognized value.
            StartListening((char operation, double value1, double value2) => callback(operation, value1));
        }

		// ------------------------------------------------------------

		public struct AdjustOpt
		{
		    /// <summary>
		    /// While hovering with max_inputpoints at 0, only the first two input points are
		    /// considered.
		    /// </summary>
		    public bool hovering;
			public bool force_ip_overlay;            // overlay the edge leading to the current ip?
			public bool thick_ip_overlay;            //  with thick lines?
			public bool align_isocele;               // align with isocele triangles?
			/// <summary>
			/// 0 means all input points.
			/// </summary>
			public int max_inputpoints;              // limit number of ips to consider
			public Vector3d? fixed_distance_origin;  // constrain only to keep constant distance,
			/// <summary>
			/// When true, AddAlignment passes null instead of fixed_distance_origin to the input
			/// points.
			/// </summary>
			public bool fixed_distance_origin_not_for_remotes;
			/// <summary>
			/// Above EPSILON, AdjustAtDistance forces exactly this distance from
			/// fixed_distance_origin. Otherwise, distances along a line through the origin are
			/// rounded to the snap step.
			/// </summary>
			public double fixed_distance;             // and not snap to anything else?
			public Controller follow_ctrl;           // defined if the result position is going to
			                                         //  follow the 'follow_ctrl' controller,
			                                         //  allows us to try and avoid 'going away'
			public IgnoreSnaps ignore_snaps;
		}
		/// <summary>
		/// Carries the narrowing subspace through one AutoAdjust pass, along with the overlay
		/// callbacks to run once the final point is known. ip_overlay_drawn is set when the base
		/// input point's guide was queued.
		/// </summary>
		public struct AdjustToken
		{
			internal AffineSubspace subspace;
			internal AOverlay aov;
			internal bool ip_overlay_drawn;
		}

		/// <summary>
		/// Overlay callback that receives the final point and the token as it stood when
		/// AutoAdjustDone ran.
		/// </summary>
		public delegate void AOverlay(Vector3d position, AdjustToken aatoken);

        /// <summary>
        /// A set of subspaces where snapping is ignored. A point, a pair of points or a subspace
        /// matches if any member contains it (both points, for a pair). The static Snap overloads
        /// treat a null set as matching nothing.
        /// </summary>
        public class IgnoreSnaps
        {
            private readonly AffineSubspace[] subspaces;
            private IgnoreSnaps(AffineSubspace[] subspaces)
            {
                this.subspaces = subspaces;
            }
            public static IgnoreSnaps AtPoint(Vector3d pt)
            {
                return new IgnoreSnaps(new AffineSubspace[] { new SinglePoint(pt) });
            }
            /// <summary>
            /// Three lines through pt, along the normalized model X, Y and Z axes.
            /// </summary>
            public static IgnoreSnaps AlongModelAxes(Vector3d pt)
            {
                return new IgnoreSnaps(new AffineSubspace[] { new Line(pt, model.axes[(int)ModelAxis.X].normalized),
                                                              new Line(pt, model.axes[(int)ModelAxis.Y].normalized),
                                                              new Line(pt, model.axes[(int)ModelAxis.Z].normalized) });
            }
            /// <summary>
            /// Three planes through pt, with the model's XY, YZ and ZX axes as normals.
            /// </summary>
            public static IgnoreSnaps AlongModelPlanes(Vector3d pt)
            {
                return new IgnoreSnaps(new AffineSubspace[] { Plane.FromPointAndNormal(pt, model.axes[(int)ModelAxis.XY].normalized),
                                                              Plane.FromPointAndNormal(pt, model.axes[(int)ModelAxis.YZ].normalized),
                                                              Plane.FromPointAndNormal(pt, model.axes[(int)ModelAxis.ZX].normalized) });
            }
            public static IgnoreSnaps InSubspace(AffineSubspace subspace)
            {
                return new IgnoreSnaps(new AffineSubspace[] { subspace });
            }
            public static IgnoreSnaps InSubspaces(IEnumerable<AffineSubspace> subspaces)
            {
                return new IgnoreSnaps(subspaces.ToArray());
            }
            public      int  Count    { get { return subspaces.Length; } }
            private bool Snap(Vector3d point)
            {
                foreach(var ass in subspaces)
                    if(ass.Contains(point))
                        return true;
                return false;
            }
            private bool Snap(Vector3d point1, Vector3d point2)
            {
                foreach(var ass in subspaces)
                    if(ass.Contains(point1) && ass.Contains(point2))
                        return true;
                return false;
            }
            private bool Snap(AffineSubspace subspace)
            {
                foreach(var ass in subspaces)
                    if(ass.Contains(subspace))
                        return true;
                return false;
            }
            public static bool Snap(IgnoreSnaps ignore_snaps, Vector3d point)
            {
                return ignore_snaps != null && ignore_snaps.Snap(point);
            }
            public static bool Snap(IgnoreSnaps ignore_snaps, Vector3d point1, Vector3d point2)
            {
                return ignore_snaps != null && ignore_snaps.Snap(point1, point2);
            }
            public static bool Snap(IgnoreSnaps ignore_snaps, AffineSubspace subspace)
            {
                return ignore_snaps != null && ignore_snaps.Snap(subspace);
            }
        }

        /// <summary>
        /// Stores the hint for this controller; nothing is shown until OverlayDone calls
        /// SendCustomHint. The last call in a frame therefore wins, and OverlayStart resets it.
        /// </summary>
        public static void CustomHint(Controller ctrl, string hint, bool others=false,
                                         bool all_hints_disabled=false,
                                         string touchpad_hint=null, string joystick_hint=null,
                                         Controller.CreateCustomHint create_custom_hint=null)
        {
            var ch = ctrl.GetAdditionalData(ref custom_hint);
            ch.hint = hint;
            ch.others = others;
            ch.all_hints_disabled = all_hints_disabled;
            ch.touchpad_hint = touchpad_hint;
            ch.joystick_hint = joystick_hint;
            ch.create_custom_hint = create_custom_hint;
        }

        private static void SendCustomHint(Controller ctrl)
        {
            var ch = ctrl.GetAdditionalData(ref custom_hint);
            // An empty string is treated like no hint.
            if(ch.hint == "")
                ch.hint = null;

            string touchpad = null;
            string grip = null;
            string joystick = null;
            // Default button labels appear when the hint asks for them or is absent. While idle,
            // these are the touchpad tool chooser (or a loading note until textures finish) and
            // grip, each only if the model allows it. During an action, the touchpad shows the
            // tool's touchpad hint, or "cancel" unless the scroll wheel is in use.
            if(ch.others || ch.hint == null)
            {
                if(clicking_status == 0)
                {
                    if(model.allowed_actions[Model.AA_EDITING])
                        touchpad = model.geometry.textures_complete ? "choose tool" : "(loading...)";
                    if(model.allowed_actions[Model.AA_MOVE_ROTATE])
                        grip = "grip/scale";
                }
                else if(ch.touchpad_hint != null)
                    touchpad = ch.touchpad_hint;
                else if(!SceneLoader.Get<TextOnController>().ScrollWheelEnabled())
                    touchpad = "cancel";
            }

            string menu = null;
            if(ShouldShowMenuButton(ctrl))
                menu = "menu";

            // Joystick hints go only to the two controller models named in this check.
            if(ctrl.controllerModel == Controller.Model.OculusTouch ||
               ctrl.controllerModel == Controller.Model.Knuckles)
                joystick = ch.joystick_hint;

            // With all hints disabled, only the custom hint creator is passed.
            if(ch.all_hints_disabled)
                ctrl.SetControllerHints(null, null, null, null, null, ch.create_custom_hint);
            else
                ctrl.SetControllerHints(ch.hint, grip, joystick, touchpad, menu, null);
        }

        private class AnyCustomHint
        {
            internal string hint, touchpad_hint, joystick_hint;
            internal Controller.CreateCustomHint create_custom_hint;
            internal bool others;
            internal bool all_hints_disabled;

            /// <summary>
            /// Resets between frames. others defaults to true, so default labels show unless a tool
            /// asks otherwise.
            /// </summary>
            internal void Clear()
            {
                hint = touchpad_hint = joystick_hint = null;
                create_custom_hint = null;
                others = true;
                all_hints_disabled = false;
            }
        }
        /// <summary>
        /// Hover timer per controller. An end_time of 0 means no candidate, and a positive value is
        /// when the candidate becomes an InputPoint. −1 means already materialized (or made
        /// sticky), so staying on the same feature adds nothing more.
        /// </summary>
        private class InputPointCandidate
        {
            internal Time end_time;
            internal Selection.Select prev_select;
            internal AffineSubspace stick_to_subspace;

            internal void MaterializeNewInputPoint(Controller ctrl, Selection.Select closest,
                                                   InputPoint initial_input_point=null)
            {
                // Only a non-empty selection under a controller moving slower than 0.5 counts;
                // otherwise the timer resets to 0. A locked selection is unwrapped to its original
                // first.
                if(!(closest is Selection.SelectVoid) && ctrl.velocity.magnitude < 0.5f)
                {
                    /* we have a prospective 'closest', available for at least some time, to
                       materialize in an InputPoint */

                    if(closest is LockableInputPointSetting.SelectLocked)
                        closest = ((LockableInputPointSetting.SelectLocked)closest).original;

                    // A new feature, or one not near prev_select, restarts the 0.3 s timer.
                    // Staying near it until the timer expires creates exactly one InputPoint.
                    if(end_time.seconds == 0 || !selection.SelectNear(prev_select, closest))
                    {
                        end_time = BaroqueUI.Timed.time + 0.3f;
                        prev_select = closest;
                        stick_to_subspace = closest.GetSubspace();
                    }
                    else if(end_time.seconds > 0 && BaroqueUI.Timed.time >= end_time)
                    {
                        /* Create the InputPoint. */
                        var ip = new InputPoint(selection);
                        ip.SetPosition(closest, closest.GetSubspace());
                        selection.AddInputPoint(ip);
                        end_time.seconds = -1;
                    }
                }
                else
                    end_time.seconds = 0;
            }
        }

        /// <summary>
        /// Draws a compass of three short segments along the model's referential axes, each
        /// reaching 0.0065 world units on either side of the controller, and skips any non-finite
        /// axis. Then finds the nearest feature.
        /// </summary>
        public static Selection.Select FindClosest(Controller ctrl, int ignore = 0)
        {
            /* Draws a small compass at the controller, then finds the closest
               vertex/edge/face to the controller 'ctrl'.
             */
            var thin_material = Selection.GetMaterial(Color.black);
            var myController_pos = GetPos(ctrl);
            // Divided by the model's y scale, so the compass keeps its world size.
            double compass_length = 0.0065f / model.transform.localScale.y;

            Vector3d v = model.ReferentialToVector(new Vector3d(compass_length, 0, 0));
            if(CheckFinite.IsFinite(v))
                OverlayEdge(myController_pos + v, myController_pos - v, thin_material, 0f);
            v = model.ReferentialToVector(new Vector3d(0, compass_length, 0));
            if(CheckFinite.IsFinite(v))
                OverlayEdge(myController_pos + v, myController_pos - v, thin_material, 0f);
            v = model.ReferentialToVector(new Vector3d(0, 0, compass_length));
            if(CheckFinite.IsFinite(v))
                OverlayEdge(myController_pos + v, myController_pos - v, thin_material, 0f);
            return FindClosest(ctrl, ignore, GetPos(ctrl));
        }
        /// <summary>
        /// Searches from pos, passing the temporarily ignored vertices, and records the result for
        /// the idle-controller logic in ControllersUpdate.
        /// </summary>
        public static Selection.Select FindClosest(Controller ctrl, int ignore, Vector3d pos)
        {
            var sel = NewClosestFinder.FindClosest(selection, ctrl, pos, ignore, temp_ignore_vertices);

            // record the last call to FindClosest(); some tools may rely on that.
            called_find_closest = sel;

            return sel;
        }

        /// <summary>
        /// Intersects the subspace with the restriction. If that lowered its dimension, closest is
        /// moved onto the new subspace by projection; the same dimension leaves the point
        /// untouched.
        /// </summary>
        private static void ImposeInitialSubspaceRestriction(Selection.Select closest,
                                                             ref AffineSubspace subspace,
                                                             AffineSubspace restrict_subspace)
        {
            var original_subspace = subspace;
            subspace = subspace.Intersect(restrict_subspace);
            if(subspace.Dimension() < original_subspace.Dimension())
            {
                Vector3d p = subspace.ProjectPointInside(closest.GetPoint());
                closest.Adjust(p);
            }
        }

        /// <summary>
        /// Starts snapping closest. If it matches an alignment of ip or of the input points, that
        /// alignment is removed and closest gives up its selection toward the follow controller (or
        /// the start point). The loop then restricts, tries FindAlignment, and gives up the
        /// selection again on failure. It stops when an alignment succeeds or closest is empty,
        /// where a fixed distance is applied if set.
        /// </summary>
        protected static AdjustToken AutoAdjustStart(ref Selection.Select closest, AdjustOpt adjust_opt,
                                                     InputPoint ip = null,
                                                     AffineSubspace restrict_subspace = null)
        {
            Vector3d initial_point = closest.GetPoint();
            if(RemoveAlignments(ref closest, ip, adjust_opt))
            {
                Vector3d give_up_point = initial_point;
                if(adjust_opt.follow_ctrl != null)
                    give_up_point = GetPos(adjust_opt.follow_ctrl);
                closest = closest.GiveUpSelection(give_up_point);
            }

            while(true)
            {
                var subspace = closest.GetSubspace();
                if(restrict_subspace != null)
                    ImposeInitialSubspaceRestriction(closest, ref subspace, restrict_subspace);

                var aatoken = new AdjustToken { subspace = subspace };
                if(FindAlignment(ref closest, ref aatoken, ip, adjust_opt, restrict_subspace))
                    return aatoken;

                if(closest is Selection.SelectVoid)
                {
                    if(adjust_opt.fixed_distance_origin.HasValue && adjust_opt.fixed_distance >= EPSILON)
                        closest.AdjustAtDistance(adjust_opt.fixed_distance_origin.Value, adjust_opt.fixed_distance);
                    return aatoken;
                }

                Vector3d give_up_point = initial_point;
                if(adjust_opt.follow_ctrl != null)
                    give_up_point = GetPos(adjust_opt.follow_ctrl);
                closest = closest.GiveUpSelection(give_up_point);
            }
        }

        /// <summary>
        /// Records the final position for locking, then runs the queued overlays with closest's
        /// final point; callers may move closest between AutoAdjustStart and this call.
        /// </summary>
        protected static void AutoAdjustDone(Selection.Select closest, AdjustToken aatoken)
        {
            LockableInputPointSetting.SetFinalPosition(closest);
            if(aatoken.aov != null)
                aatoken.aov(closest.GetPoint(), aatoken);
        }

        /// <summary>
        /// AutoAdjustStart followed immediately by AutoAdjustDone.
        /// </summary>
        public static void AutoAdjust(ref Selection.Select closest, AdjustOpt adjust_opt,
                                      InputPoint ip = null, AffineSubspace restrict_subspace = null)
        {
            var aatoken = AutoAdjustStart(ref closest, adjust_opt, ip, restrict_subspace);
            AutoAdjustDone(closest, aatoken);
        }
        
        // ----------------------------------------
        // "Temporary overlays"
        // ----------------------------------------
        public class TemporaryHiddenOverlays : System.IDisposable
        {
            /// <summary>
            /// Construction swaps a fresh list into the shared overlays field, so overlay calls
            /// inside a using block go there. Dispose cancels them, destroys the list and restores
            /// the previous one, so nested uses must end in reverse order.
            /// </summary>
            private OverlayList prev_overlays;

            public TemporaryHiddenOverlays()
            {
                prev_overlays = overlays;
                overlays = new OverlayList("Temporary for blinking");
                overlays.Start();
            }
            public void Dispose()
            {
                overlays.CancelCurrentOverlays();
                overlays.Done();
                overlays.Destroy();
                overlays = prev_overlays;
            }
        }

        /// <summary>
        /// Accumulates two-sided polygon slabs into vertex, normal and triangle lists, then either
        /// builds one overlay mesh or fills a caller-owned mesh.
        /// </summary>
        protected class PolygonBuilder
        {
            public static float PolygonThickness
            {
                // Offset applied on each side of a slab: 0.0002 world units divided by the model's
                // y scale, so 0.02 model units at scale 0.01.
                get { return 0.0002f / model.transform.localScale.y; }
            }

            private List<Vector3> vertices = new List<Vector3>();
            private List<Vector3> normals = new List<Vector3>();
            private List<int> triangles = new List<int>();

            /// <summary>
            /// Adds a front vertex at the +normal offset and a back vertex at the −normal offset
            /// for each corner. Corners within EPSILON of the previous kept corner are skipped; for
            /// the first corner, the last corner counts as previous. Fewer than three kept corners
            /// add no triangles.
            /// </summary>
            internal void AddConvexPolygon(Vector3d[] border, Vector3 normal)
            {
                Vector3 half_thick = normal * PolygonThickness;
                Vector3d prev = border[border.Length - 1];
                int start = vertices.Count;
                foreach(Vector3d p in border)
                {
                    if(Vector3d.Distance2(prev, p) < EPSILON * EPSILON)
                        continue;
                    vertices.Add((Vector3)p + half_thick);
                    normals.Add(normal);
                    vertices.Add((Vector3)p - half_thick);
                    normals.Add(-normal);
                    prev = p;
                }
                if(vertices.Count < start + 6)
                    return;

                // Fans triangles from the first corner: front ones as (start, i−2, i), back ones
                // reversed as (start+1, i+1, i−1). Four corners give two triangles on each side.
                for(int i = start + 4; i < vertices.Count; i += 2)
                {
                    triangles.Add(start);
                    triangles.Add(i - 2);
                    triangles.Add(i);
                    triangles.Add(start + 1);
                    triangles.Add(i + 1);
                    triangles.Add(i - 1);
                }
            }

            internal void AddBox(NotAlignedBounds nabounds, Material border_mat = null)
            {
                Vector3d center = (Vector3d)nabounds.center;
                Vector3d dx = (Vector3d)nabounds.dx;
                Vector3d dy = (Vector3d)nabounds.dy;
                Vector3d dz = (Vector3d)nabounds.dz;
                AddBox(center, dx, dy, dz, border_mat);
            }

            /// <summary>
            /// Rotates the three half-extent vectors as in OverlayUVBox. A face whose sides cross
            /// to a squared length below EPSILON⁴ is skipped as flat. Both faces of a pair use the
            /// same normal, and each slab has both sides.
            /// </summary>
            internal void AddBox(Vector3d center, Vector3d dx, Vector3d dy, Vector3d dz, Material border_mat = null)
            {
                for(int dim = 0; dim < 3; ++dim)
                {
                    Vector3d tmp = dx;
                    dx = dy;
                    dy = dz;
                    dz = tmp;

                    Vector3 normal = Vector3.Cross((Vector3)dz, (Vector3)dy);
                    if(normal.sqrMagnitude < EPSILON * EPSILON * EPSILON * EPSILON)
                        continue;
                    normal = normal.normalized;

                    for(int i = 0; i < 2; ++i)
                    {
                        var border = new Vector3d[] { center + dx - dy - dz, center + dx - dy + dz,
                                                      center + dx + dy + dz, center + dx + dy - dz };
                        AddConvexPolygon(border, normal);
                        // Face outlines are separate overlays drawn immediately, not part of the
                        // built mesh.
                        if(border_mat != null)
                            OverlayLoop(border, border_mat, closed: true);
                        dx = -dx;
                    }
                }
            }

            internal void ApplyToMesh(Mesh mesh)
            {
                // Asserts that triangles exist, then fills the given mesh with the accumulated
                // vertices, normals and triangles.
                Debug.Assert(triangles.Count > 0);
                MeshMaker.SetVerticesAndIndexFormat(mesh, vertices);
                mesh.SetNormals(normals);
                mesh.SetTriangles(triangles, 0, calculateBounds : true);
            }

            internal bool BuildMesh(Material mat, Material mat2 = null)
            {
                // Returns false without taking an overlay when nothing was triangulated.
                if(triangles.Count == 0)
                    return false;
                Mesh mesh = OverlayMesh(mat, mat2);
                ApplyToMesh(mesh);
                return true;
            }
        }

        // ----------------------------------------

        private struct TempHidden
        {
            /// <summary>
            /// One hidden geometry and the visibility of its first index before hiding, restored by
            /// ShowAllGeometry.
            /// </summary>
            internal AbstractGeometry geom;
            internal global::LargeSketch.Visibility original_visibility;
        }
        /// <summary>
        /// Everything hidden since the last ShowAllGeometry.
        /// </summary>
        private static List<TempHidden> temp_hidden = new List<TempHidden>();

        /// <summary>
        /// Hides each rendered geometry of the current group whose definition is in fedefs, while
        /// holding read access, and flushes once at the end.
        /// </summary>
        protected static void HideTemporarily(HashSet<FaceEdgeDefinition> fedefs)
        {
            using(var access = model.geometry.WaitReadAccess())
            {
                var group = access.CurrentGroup();
                foreach(var geom in group.RenderedGeometries())
                    if(geom != null)
                        if(fedefs.Contains(geom.GetFaceEdgeDefinition()))
                            _HideTemporarily(geom);

                model.geometry.FlushLargeSketches();
            }
        }

        /// <summary>
        /// Per definition, which vertices the closest-point search should still show. Passed to
        /// every FindClosest and cleared by ShowAllGeometry.
        /// </summary>
        private static Dictionary<FaceEdgeDefinition, bool[]> temp_ignore_vertices;
        protected static void HideTemporarilyIgnoreVertices(FaceEdgeDefinition fedef,
                                                            bool[] iv)
        {
            /* iv[index] is true if we want to display the vertex anyway, false if it should
               still be hidden in hide_vertices.
               If it is null, this means all vertices.
             */
            if(iv != null && iv.Contains(false))
            {
                // Only arrays with at least one false are stored; a later call for the same
                // definition replaces the earlier array.
                if(temp_ignore_vertices == null)
                    temp_ignore_vertices = new Dictionary<FaceEdgeDefinition, bool[]>();
                temp_ignore_vertices[fedef] = iv;
            }
        }

        /// <summary>
        /// Same as the set overload, for a single definition.
        /// </summary>
        protected static void HideTemporarily(FaceEdgeDefinition fedef)
        {
            using(var access = model.geometry.WaitReadAccess())
            {
                var group = access.CurrentGroup();
                foreach(var geom in group.RenderedGeometries())
                    if(geom != null)
                        if(geom.GetFaceEdgeDefinition() == fedef)
                            _HideTemporarily(geom);

                model.geometry.FlushLargeSketches();
            }
        }

        /// <summary>
        /// Copies the meshes of the given groups and all their descendants into a new "Shadow"
        /// object under the model, hiding the originals when hide is set. Returns null when the
        /// geometry count exceeds total_size_limit and force_hide is off. In that case, if
        /// use_cube_if_too_complex is given, a "Shadow cube" of that group's bounds is returned
        /// instead.
        /// </summary>
        protected static GameObject TransferTemporarilyAllContent(
                            IEnumerable<GroupGeometry> ggeoms,
                            MeshFilter mesh_prefab,
                            int total_size_limit=100000,
                            bool hide=true, bool force_hide=false,
                            GroupGeometry use_cube_if_too_complex=null)
        {
            using(var access = model.geometry.WaitReadAccess())
            {
                var result = _TransferTempAC(ggeoms, mesh_prefab,
                                             total_size_limit, hide, force_hide);
                if(use_cube_if_too_complex != null && result == null)
                {
                    // Bounds of the group's definition, placed by the group's matrix.
                    var bounds = access.ComputeBounds(use_cube_if_too_complex.gdef.cdef);
                    var nabounds = new NotAlignedBounds(bounds, (Matrix4x4)use_cube_if_too_complex.matrix);

                    var builder = new PolygonBuilder();
                    builder.AddBox(nabounds);
                    var mesh = new Mesh();
                    builder.ApplyToMesh(mesh);

                    result = new GameObject("Shadow cube");
                    result.transform.SetParent(model.transform, false);
                    var child_mesh = Instantiate(mesh_prefab, result.transform);
                    Model.SetNoTransform(child_mesh.transform);
                    child_mesh.sharedMesh = mesh;
                }
                return result;
            }
        }

        /// <summary>
        /// Appends the large-sketch indices of the group's rendered geometries to the list for its
        /// LargeSketch, creating the list on first use. The second index is added only when above
        /// zero.
        /// </summary>
        protected static void TransferGeomIds(GroupGeometry ggeom, 
                                              Dictionary<global::LargeSketch, List<int>> geom_ids_lists)
        {
            var ls = ggeom.GetLargeSketch();
            List<int> ids;
            if(!geom_ids_lists.TryGetValue(ls, out ids))
            {
                ids = new List<int>();
                geom_ids_lists[ls] = ids;
            }
            foreach(var geom in ggeom.RenderedGeometries())
                if(geom != null)
                {
                    ids.Add(geom._ls_index1);
                    if(geom._ls_index2 > 0)
                        ids.Add(geom._ls_index2);
                }
        }

        /// <summary>
        /// Walks the groups depth-first with a stack, subtracting each group's geometry count from
        /// the budget; running out without force_hide returns null before anything is hidden. It
        /// then hides the collected geometry if asked, and builds one child mesh per LargeSketch
        /// from the collected indices.
        /// </summary>
        private static GameObject _TransferTempAC(
                            IEnumerable<GroupGeometry> ggeoms,
                            MeshFilter mesh_prefab,
                            int total_size_limit, bool hide, bool force_hide)
        {
            GameObject parent = null;
            try
            {
                int total_size = total_size_limit;
                List<GroupGeometry> stack = new List<GroupGeometry>(ggeoms);
                List<AbstractGeometry[]> all_rendered_geoms = new List<AbstractGeometry[]>();

                var geom_ids_lists = new Dictionary<global::LargeSketch, List<int>>();

                while(stack.Count > 0)
                {
                    var ggeom = stack.Pop();
                    // Children are pushed after popping, so descendants are visited before the
                    // remaining siblings.
                    stack.AddRange(ggeom.children);

                    var rendered_geoms = ggeom.RenderedGeometries();
                    total_size -= rendered_geoms.Length;
                    if(total_size < 0 && !force_hide)
                        return null;

                    all_rendered_geoms.Add(rendered_geoms);
                    TransferGeomIds(ggeom, geom_ids_lists);
                }

                if(hide)
                {
                    foreach(var rendered_geoms in all_rendered_geoms)
                        foreach(var geom in rendered_geoms)
                            if(geom != null)
                                _HideTemporarily(geom);
                    model.geometry.FlushLargeSketches();

                    if(total_size < 0)
                        return null;     // reset back to completely visible
                }

                parent = new GameObject("Shadow");
                parent.transform.SetParent(model.transform, false);

                foreach(var kv in geom_ids_lists)
                {
                    var ls = kv.Key;
                    var ids = kv.Value;

                    var child = Instantiate(mesh_prefab, parent.transform);
                    Model.SetNoTransform(child.transform);
                    child.sharedMesh = ls.ExtractMesh(ids);
                }
                return parent;
            }
            catch(System.NullReferenceException e)
            {
                // A null reference during extraction is logged, and whatever parent was built so
                // far (possibly null) is returned.
                Debug.LogException(e);
                return parent;
            }
        }

        /// <summary>
        /// Skips geometry already flagged or already hidden, so only geometry hidden here is
        /// recorded and later restored. Hides both large-sketch indices; the changes are pending
        /// until FlushLargeSketches.
        /// </summary>
        protected static void _HideTemporarily(AbstractGeometry geom)
        {
            if(geom._hidden_flag)
                return;
            var ls = geom.group_geom.GetLargeSketch();
            var vis = ls.GetGeometryVisibility(geom._ls_index1);
            if(vis == global::LargeSketch.Visibility.Hidden)
                return;
            temp_hidden.Add(new TempHidden{ geom=geom, original_visibility=vis });
            geom._hidden_flag = true;
            ls.ChangeGeometryVisibility(geom._ls_index1, global::LargeSketch.Visibility.Hidden);
            if(geom._ls_index2 > 0)
                ls.ChangeGeometryVisibility(geom._ls_index2, global::LargeSketch.Visibility.Hidden);
        }

        /// <summary>
        /// While true, ShowAllGeometry leaves temporarily hidden geometry hidden.
        /// </summary>
        protected static bool lock_temp_hidden = false;
        protected static void ShowAllGeometry()
        {
            // Restores each recorded geometry to its original visibility on both indices under
            // read access. Then forgets the list and the ignored vertices, and flushes.
            if(temp_hidden.Count > 0 && !lock_temp_hidden)
            {
                using(model.geometry.WaitReadAccess())
                {
                    foreach(var tmp in temp_hidden)
                    {
                        tmp.geom._hidden_flag = false;
                        var ls = tmp.geom.group_geom.GetLargeSketch();
                        ls.ChangeGeometryVisibility(tmp.geom._ls_index1, tmp.original_visibility);
                        if(tmp.geom._ls_index2 > 0)
                            ls.ChangeGeometryVisibility(tmp.geom._ls_index2, tmp.original_visibility);
                    }

                    temp_hidden.Clear();
                    temp_ignore_vertices = null;
                    model.geometry.FlushLargeSketches();
                }
            }
        }

        /// <summary>
        /// Lets one input point narrow the token's subspace around closest. ip.AddAlignment returns
        /// which guide overlays apply. A narrowing is kept only if the projected point lies close
        /// enough to initial_point, which is the controller when following. The queued overlays
        /// draw the guide and the input point, and register it for locking.
        /// </summary>
        private static void AddAlignment(Vector3d initial_point,
                                         Selection.Select closest,
                                         InputPoint ip,
                                         ref AdjustToken aatoken,
                                         AdjustOpt adjust_opt,
                                         bool base_ip)
        {
        	var subspace = aatoken.subspace;
            Vector3d actual_point = closest.GetPoint();

            var ess = ip.AddAlignment(actual_point, ref subspace,
                                      adjust_opt.ignore_snaps,
                                      adjust_opt.fixed_distance_origin_not_for_remotes
                                      ? null : adjust_opt.fixed_distance_origin);

            if(subspace.Dimension() < aatoken.subspace.Dimension())
            {
                /* The ray for the snap has reduced the possible subspace.  Necessarily we adjust
                   it according to these axes.  As an exception, don't do that if this reduced
                   the subspace because it snapped onto the InputPoint's _own_ alignment, which
                   means this closest point is already perfectly aligned.  This is the case if
                   the closest point is between the vertex of the current alignment and the base
                   point (thus the reduction goes from dimension 2 to 1), so we detect the case
                   where the resulting ip is at the midpoint.
                 */
                
                double cutoff2;         //square distance between the points below which we snap
                // The snap radius depends on the new dimension: vertex, edge or face minimum
                // distance. Any other dimension returns without queuing overlays.
                switch(subspace.Dimension())
                {
                default: return;
                case 0: cutoff2 = selection.DistanceVertexMin(); break;
                case 1: cutoff2 = selection.DistanceEdgeMin(); break;
                case 2: cutoff2 = selection.DistanceFaceMin(); break;
                }
                cutoff2 *= cutoff2;

                actual_point = subspace.ProjectPointInside(actual_point);

                // we don't want to trigger the new axes if they "snap" on the model axis
                if(IgnoreSnaps.Snap(adjust_opt.ignore_snaps, actual_point))
                    ess = 0;
                else
                {
                    // Accepts when the squared distance is under 0.99 of the squared radius. With
                    // an edge minimum of 0.03, a projected point 0.02 away gives 0.0004 / 0.0009 ≈
                    // 0.44, so closest moves onto the narrower subspace.
                    double distance2 = Vector3d.Distance2(initial_point, actual_point);
                    if(distance2 / cutoff2 < 0.99f)
                    {
                        aatoken.subspace = subspace;
                        closest.Adjust(actual_point);
                    }
                    else
                        ess = 0;
                }
            }
            else
                ess = 0;

            // The base input point gets its regular guide whenever force_ip_overlay is set, even
            // without a narrowing.
            if(base_ip && adjust_opt.force_ip_overlay)
                ess |= InputPoint.EInputPointGuide.Regular;

            if((ess & InputPoint.EInputPointGuide.Regular) != 0)
            {
                // Drawn only after the final position is known. It draws a guide from that
                // position to the input point, colored by alignment and thick for the base point
                // if requested. It also draws the input point marker (a distinct prefab for the
                // explicit guide point) and registers a lock.
                aatoken.aov += (final_position, aatoken1) =>
                    {
                        OverlayEdgeForAlignment(final_position, ip.GetPosition(),
                                                base_ip && adjust_opt.thick_ip_overlay ? THICK_LINE : 0f);
                        OverlayPointer(ip.GetPosition(), Quaternion.identity,
                                ip == explicit_guide_point ? selection.inputPointFromTapeMeasurePrefab : selection.inputPointPrefab);
                        LockableInputPointSetting.Add(ip, aatoken1.subspace);
                    };

                if(base_ip)
                    aatoken.ip_overlay_drawn = true;
            }
            if((ess & InputPoint.EInputPointGuide.Remote) != 0)
            {
                // Remote guides are drawn between fixed_distance_origin and the final position,
                // and are also registered for locking.
                aatoken.aov += (final_position, aatoken1) =>
                    {
                        ip.OverlayRemoteSingleSelection(adjust_opt.fixed_distance_origin.Value, final_position);
                        LockableInputPointSetting.Add(ip, aatoken1.subspace);
                    };
            }
        }

        /// <summary>
        /// max_inputpoints 0 means all, and larger values are capped at the count. While hovering
        /// with no explicit limit, at most two are used: five input points give 2 when hovering,
        /// and a limit of 3 gives 3.
        /// </summary>
        private static int NumInputPoints(AdjustOpt adjust_opt)
        {
            int num = adjust_opt.max_inputpoints;
            if(num == 0 || num > selection.input_points.Count)
                num = selection.input_points.Count;

            if(adjust_opt.hovering && adjust_opt.max_inputpoints == 0 && num > 2)
                num = 2;

            return num;
        }

        private static bool RemoveAlignments(ref Selection.Select closest, InputPoint ip, AdjustOpt adjust_opt)
        {
            /* try to remove one of the alignments in 'ip' the InputPoint, or one of the alignments in
               Selection.currently_selected from which 'ip' is derived.  The goal of removing
               such an alignment is to permit a backward movement towards the original position
               of the vertex.  In other words, this method is called when a new choice of closest
               is found which does not match the existing InputPoint.  If this choice is the same
               as a previously existing alignment (from a previous input point, particularly from
               the ip), then the alignment is removed and the method returns True.

               The return value True means that 'closest' should be recomputed, revert to its
               simple original position.
             */
            if(ip != null)
                if(ip.RemoveAlignment(ref closest, adjust_opt.ignore_snaps))
                    return true;

            // After ip, the same input points that FindAlignment would use are tried in order; the
            // first removal wins.
            int num = NumInputPoints(adjust_opt);
            for(int i = 0; i < num; i++)
                if(selection.input_points[i].RemoveAlignment(ref closest, adjust_opt.ignore_snaps))
                    return true;

            return false;
        }

        /// <summary>
        /// Applies alignments in priority order, each narrowing the subspace further: the base
        /// input point, then the explicit guide point, then the selection's input points. It fails
        /// only when a fixed distance cannot be met. On success while following a controller, it
        /// queues a haptic check on the final subspace unless the final point is an ignored snap.
        /// </summary>
        private static bool FindAlignment(ref Selection.Select closest,
                                          ref AdjustToken aatoken,
                                          InputPoint ip, AdjustOpt adjust_opt,
                                          AffineSubspace restrict_subspace)
        {
            LockableInputPointSetting.Start(ip);
            Vector3d initial_point = closest.GetPoint();
            Vector3d other_end = adjust_opt.follow_ctrl != null ? GetPos(adjust_opt.follow_ctrl) : initial_point;
            if(ip != null)
                AddAlignment(other_end, closest, ip, ref aatoken, adjust_opt, base_ip: true);
            if(explicit_guide_point != null)
            {
                AddAlignment(other_end, closest, explicit_guide_point, ref aatoken, adjust_opt, base_ip: false);
                // record that the last call to FindAlignment() used the protractor/tapemeasure
                explicit_guide_point_used = BaroqueUI.Timed.time;
            }
            int num = NumInputPoints(adjust_opt);
            
            for(int i = 0; i < num; ++i)
                AddAlignment(other_end, closest, selection.input_points[i], ref aatoken, adjust_opt, base_ip: false);

            if(!AdjustAtDistance(ref closest, ref aatoken, adjust_opt, restrict_subspace))
                return false;

            if(adjust_opt.follow_ctrl != null)
            {
                aatoken.aov += (final_position, aatoken1) =>
                    {
                        if(!IgnoreSnaps.Snap(adjust_opt.ignore_snaps, final_position))
                            AlignmentHapticFeedback(aatoken1.subspace,
                                                    adjust_opt.follow_ctrl, adjust_opt.hovering, 0, ip);
                    };
            }
            return true;
        }

        /// <summary>
        /// Per-controller record of the last reported subspace and extra alignment, plus the time
        /// before which pulses are suppressed.
        /// </summary>
        private class HapticFeedback
        {
            internal AffineSubspace subspace = WholeSpace.singleton;
            internal int extra_alignment;
            internal Time silent_before;
            internal const float MIN_TIME_INTERVAL = 0.15f;
            internal const int STRENGTH_HOVERING = 300;   // in microseconds
            internal const int STRENGTH_DRAGGING = 500;   // in microseconds
        }

        /// <summary>
        /// Without an origin, nothing changes. A fixed distance above EPSILON is imposed within the
        /// subspace, failing if that is impossible. Otherwise, only on a line and for a point that
        /// can be rounded, it tries an isocele snap, then rounds the distance from the origin to
        /// the follow controller to the snap step.
        /// </summary>
        private static bool AdjustAtDistance(ref Selection.Select closest,
                                             ref AdjustToken aatoken,
                                             AdjustOpt adjust_opt,
                                             AffineSubspace restrict_subspace)
        {
            if(adjust_opt.fixed_distance_origin == null)
                return true;
            Vector3d origin = adjust_opt.fixed_distance_origin.Value;
            var subspace = aatoken.subspace;

            if(adjust_opt.fixed_distance > EPSILON)
            {
                var adjusted = subspace.AdjustAtDistance(origin, closest.GetPoint(),
                                                         adjust_opt.fixed_distance);
                if(adjusted == null)
                    return false;
                closest.Adjust(adjusted.Value);
                return true;
            }

            if(subspace.Dimension() != 1 || !closest.CanRoundToCmScale())
                return true;

            if(adjust_opt.force_ip_overlay || adjust_opt.align_isocele)
                if(AlignForIsoceleTriangle(closest, origin, ref aatoken))
                    return true;

            if(adjust_opt.follow_ctrl == null)
                return true;

            // Rounding applies only when the line passes through the origin, so that sliding along
            // it changes the distance.
            if(!subspace.Contains(origin))
                return true;

            Vector3d follow_ctrl_position = GetPos(adjust_opt.follow_ctrl);
            double target_distance = Vector3d.Distance(origin, follow_ctrl_position);
            // With a 0.02 step, a controller 0.537 from the origin targets 0.54.
            target_distance = RoundDistanceToCmScale(target_distance);
            if(target_distance > EPSILON)
            {
                // Keeps the rounded point when closest can move there, stays on the line, and
                // moves less than the vertex distance.
                Vector3d prev = closest.GetPoint();
                if(closest.AdjustAtDistance(origin, target_distance) &&
                   subspace.Contains(closest.GetPoint()) && Vector3d.Distance(closest.GetPoint(), prev) < selection.DistanceVertexMin())
                {
                    /* all fine, distance fixed! */
                }
                else
                {
                    /* Can't fix the distance by using a vertex, go back to the current
                       position but change entirely the subspace! */

                    Vector3d n = (closest.GetPoint() - origin).normalized;
                    // Otherwise, the point at the target distance along the current direction is
                    // used only if its squared distance to the controller is under 95% of the old
                    // point's. Closest then gives up its selection and the subspace becomes the
                    // line from the origin through it; if not, closest returns to its old point.
                    Vector3d intended_position = origin + n * target_distance;
                    if(Vector3d.Distance2(follow_ctrl_position, intended_position)
                       < 0.95 * Vector3d.Distance2(follow_ctrl_position, prev))
                    {
                        var ax = new Line(origin, n);
                        if(restrict_subspace != null && !restrict_subspace.Contains(ax))
                            throw new EmptyIntersection();    // will not trigger, already checked

                        closest = closest.GiveUpSelection(intended_position);
                        aatoken.subspace = ax;
                    }
                    else
                        closest.Adjust(prev);
                }
            }
            return true;
        }

        /// <summary>
        /// Only for a point on an edge whose line lies at least half an edge distance from the
        /// origin. Each endpoint is taken as apex in turn, and faces containing the edge are
        /// searched for a corner where the origin lies on the apex's other edge. If apex–closest is
        /// within the edge distance of apex–origin, closest is set to exactly that distance and
        /// both equal sides are queued as overlays.
        /// </summary>
        private static bool AlignForIsoceleTriangle(Selection.Select closest, Vector3d org, ref AdjustToken aatoken)
        {
            /* Detect isocele triangles.  If so, make sure we use the perfectly proportioned
               isocele triangle.  We check that (vertex,org) is aligned to the subspace that
               we are intending to use, and compare (vertex,org) with (vertex,X) for the
               {X} vertices on the line (vertex,closest).
             */
            var selsa = closest as Selection.SelectAlongEdge;
            if(selsa == null)
                return false;
            if(aatoken.subspace.AbsoluteDistanceToPoint(org) < selection.DistanceEdgeMin() * 0.5)
                return false;

            FaceEdgeDefinition[] fedefs;
            Vector3d vertex = selsa.p2;
            Vector3d edge = selsa.p1;

            // The loop's increment swaps edge and vertex, so the second pass uses the other
            // endpoint as apex.
            for(int edge_vertex = 0; edge_vertex < 2; edge_vertex++, Misc.Swap(ref edge, ref vertex))
            {
                if(!aatoken.subspace.Contains(vertex))
                    continue;

                if(closest.TryGetFaceEdgeDefinitions(out fedefs) == false)
                    continue;

                foreach(FaceEdgeDefinition fedef in fedefs)
                {
                    if(!(fedef is FaceDefinition))
                        continue;
                    var face_def = (FaceDefinition)fedef;
                    foreach(VertexTriplet ep in face_def.EnumBiDirVertexTriplets())
                    {
                        if(ep.v1 != edge || ep.v2 != vertex)
                            continue;
                        if(!org.IsBetweenPoints(ep.v2, ep.v3, EPSILON))
                            continue;

                        double d1 = Vector3d.Distance(org, vertex);
                        double d2 = Vector3d.Distance(vertex, closest.GetPoint());
                        // E.g. apex–origin 1.00, apex–closest 1.01 and an edge distance of 0.02
                        // snap closest to 1.00.
                        if(System.Math.Abs(d2 - d1) < selection.DistanceEdgeMin() &&   // closeup
                           closest.AdjustAtDistance(vertex, d1))
                        {
                            aatoken.aov += (final_position, aatoken1) =>
                            {
                                // overlay both sides of the isocele
                                var color = Selection.ISOCELE_ALIGN_COLOR;
                                OverlayEdge(org, vertex, Selection.GetMaterial(color), THICKER_LINE);
                                OverlayEdge(vertex, final_position, Selection.GetMaterial(color), THICKER_LINE);
                            };

                            return true;
                        }
                    }
                }
            }
            return false;
        }

        protected static double RoundDistanceToCmScale(double distance)
        {
            // Rounds to a multiple of the current snap step; Math.Round sends exact halves to the
            // even multiple.
            return current_centimeter_scale * System.Math.Round(distance / current_centimeter_scale);
        }

        protected static List<InputPoint> GetInputPoints()
        {
            // The selection's live list, not a copy.
            return selection.input_points;
        }

        /// <summary>
        /// Default: not red-locked. A true result vetoes teleport in AddOtherInputPointsLockable.
        /// </summary>
        protected virtual bool CurrentlyRedLocked()
        {
            return false;
        }

        /// <summary>
        /// Default: no red lock at other_pos. Overriding tools return Locked or Unlocked with a
        /// marker position and a hint.
        /// </summary>
        protected virtual LockableInputPointSetting.LockResult HoverRedLock(Vector3d other_pos, out Vector3d lock_position, bool click, out string custom_hint)
        {
            lock_position = Vector3d.zero;
            custom_hint = null;
            return LockableInputPointSetting.LockResult.None;
        }

        /// <summary>
        /// Handles the non-following controller's lock gestures before its input-point hover; an
        /// existing lock vetoes teleport. The tool's red lock is tried first. The alignment-guide
        /// lock replaces it when it locks, or when it unlocks while the tool reported nothing.
        /// Locked shows a lock marker and a "remove lock" hint, and alignment locks also wrap
        /// closest as locked. Unlocked shows only the unlocked marker and hint.
        /// </summary>
        protected void AddOtherInputPointsLockable(Controller other_ctrl, ref Selection.Select closest, InputPoint initial_ip = null)
        {
            if(LockableInputPointSetting.CurrentlyLocked() || CurrentlyRedLocked())
                other_ctrl_can_teleport = false;
            
            // The other controller is ignored while it was over a keypad click zone.
            bool other_ctrl_enabled = other_ctrl != null && !DistanceKeypad.ControllerWasOverClickZone();

            Vector3d lock_position = Vector3d.zero;
            string custom_hint = null, custom_hint0 = null;
            Vector3d? other_pos = other_ctrl_enabled ? (Vector3d?)GetPos(other_ctrl) : null;

            bool other_ctrl_press_down = other_ctrl_enabled && PressDown(other_ctrl);

            bool redlock_instead = true;
            LockableInputPointSetting.LockResult result;
            if(other_ctrl_enabled)
                result = HoverRedLock(other_pos.Value, out lock_position, other_ctrl_press_down, out custom_hint0);
            else
                result = LockableInputPointSetting.LockResult.None;

            if(result != LockableInputPointSetting.LockResult.Locked)
            {
                var result1 = LockableInputPointSetting.HoverOverAlignmentGuide(other_pos, selection, initial_ip, out var lock_position1, other_ctrl_press_down);
                if(result1 == LockableInputPointSetting.LockResult.Locked || (result1 == LockableInputPointSetting.LockResult.Unlocked && result == LockableInputPointSetting.LockResult.None))
                {
                    result = result1;
                    lock_position = lock_position1;
                    custom_hint0 = "lock alignment";
                    redlock_instead = false;
                }
            }

            switch(result)
            {
            case LockableInputPointSetting.LockResult.Locked:
                {
                    OverlayPointer(lock_position, Quaternion.identity, redlock_instead ? selection.lockRedPrefab : selection.lockPrefab);
                    custom_hint = "remove lock";
                    other_ctrl_can_teleport = false;
                    if(!redlock_instead)
                        closest = new LockableInputPointSetting.SelectLocked(closest);
                    break;
                }
            case LockableInputPointSetting.LockResult.Unlocked:
                {
                    Debug.Assert(other_ctrl_enabled);
                    OverlayPointer(lock_position, GetRot(other_ctrl), redlock_instead ? selection.lockRedUnlockedPrefab : selection.lockUnlockedPrefab);
                    CustomHint(other_ctrl, custom_hint0);
                    other_ctrl_can_teleport = false;
                    return; //don't overlay anything else; the lock/unlock controller should not also be used to draw vertices.
                }
            }
            AddOtherInputPoints(other_ctrl, custom_hint);
        }

        /// <summary>
        /// Uses the other controller to point at a feature, found with ignore value 80. It gives
        /// haptic feedback on alignment change, draws a cross marker, and vetoes teleport when
        /// something is found. An "align to" hint (or the custom hint, when that text is empty)
        /// feeds the hover timer.
        /// </summary>
        protected static void AddOtherInputPoints(Controller other_ctrl = null, string custom_hint = null)
        {
            if(other_ctrl == null)
                return;
            int ignore = 80;

            Selection.Select NEXT_closest = FindClosest(other_ctrl, ignore);

            AlignmentHapticFeedback(NEXT_closest, other_ctrl, hovering : true);

            OverlayPointer(NEXT_closest.GetPoint(), Quaternion.identity,
                           selection.crossPointerPrefab);
            if(!(NEXT_closest is Selection.SelectVoid))
                other_ctrl_can_teleport = false;
            string hint_extra = NEXT_closest.GetText("align to ");
            if(custom_hint != null && hint_extra == "")
                hint_extra = custom_hint;

            CustomHintAndInputPoint(other_ctrl, NEXT_closest, hint_extra);
        }

        /// <summary>
        /// Reuses the idle controller's FindClosest result from its HandleHover, or finds one and
        /// marks it with a transparent cross. An empty result stops here; otherwise the hover timer
        /// advances.
        /// </summary>
        private static void AddOtherInputPointsForHover(Controller idle_ctrl, Selection.Select idle_ctrl_closest)
        {
            int ignore = 84;

            Selection.Select closest = idle_ctrl_closest;
            if(closest == null)
            {
                closest = FindClosest(idle_ctrl, ignore);
                if(!(closest is Selection.SelectVoid))
                    OverlayPointer(closest.GetPoint(), Quaternion.identity,
                                   selection.crossTransparentPointerPrefab);
            }
            if(closest is Selection.SelectVoid)
                return;

            var ip = idle_ctrl.GetAdditionalData(ref input_point_candidates);
            ip.MaterializeNewInputPoint(idle_ctrl, closest);
        }

        protected static void AlignmentHapticFeedback(Selection.Select closest, Controller haptic_ctrl, bool hovering = true,
                                                      int extra_alignment = 0, InputPoint base_ip = null)
        {
            AlignmentHapticFeedback(closest.GetSubspace(), haptic_ctrl, hovering, extra_alignment, base_ip);
        }

        /// <summary>
        /// Pulses when the new subspace does not contain the previous one (WholeSpace to a line,
        /// but not a line back to WholeSpace), or when extra_alignment grew. There is no pulse when
        /// the base input point has a forced plane direction and the dimension is unchanged. The
        /// new state is stored either way.
        /// </summary>
        protected static void AlignmentHapticFeedback(AffineSubspace subspace, Controller haptic_ctrl, bool hovering = true,
                                                      int extra_alignment = 0, InputPoint base_ip = null)
        {
            var hf = haptic_ctrl.GetAdditionalData(ref haptic_feedback);
            bool same_forced_plane = base_ip != null && base_ip.HasForcedPlaneDirection() &&
                                     subspace.Dimension() == hf.subspace.Dimension();
            if(!same_forced_plane && (!subspace.Contains(hf.subspace) || extra_alignment > hf.extra_alignment))
                SendHapticPulse(haptic_ctrl, hovering);
            hf.subspace = subspace;
            hf.extra_alignment = extra_alignment;
        }

        /// <summary>
        /// Pulses at hovering or dragging strength, at most once per MIN_TIME_INTERVAL for each
        /// controller.
        /// </summary>
        protected static void SendHapticPulse(Controller ctrl, bool hovering = false)
        {
            var hf = ctrl.GetAdditionalData(ref haptic_feedback);
            Time now = BaroqueUI.Timed.time;
            if(now >= hf.silent_before)
            {
                ctrl.HapticPulse(hovering ? HapticFeedback.STRENGTH_HOVERING : HapticFeedback.STRENGTH_DRAGGING);
                hf.silent_before = now + HapticFeedback.MIN_TIME_INTERVAL;
            }
        }

        /// <summary>
        /// Advances the controller's hover timer toward an InputPoint and tells ControllersUpdate
        /// that this controller is hinting. It also flashes hidden edges and sets the hint.
        /// </summary>
        protected static void CustomHintAndInputPoint(Controller ctrl,
                                                      Selection.Select closest,
                                                      string hint = null,
                                                      InputPoint ip = null)
        {
            var ipc = ctrl.GetAdditionalData(ref input_point_candidates);
            ipc.MaterializeNewInputPoint(ctrl, closest, ip);
            called_custom_hint_and_input_point = true;
            closest.FlashHiddenEdges();
            CustomHint(ctrl, hint);
        }

        /* A kind of "custom hint" which doesn't let another InputPoint appear instead.
           Useful to make "sticky" UI buttons.
         */
        protected static void CustomHintSticky(Controller ctrl,
                                               Selection.Select closest,
                                               string hint)
        {
            // Marks the timer as already materialized for this feature, so hovering near it
            // creates no InputPoint.
            var ipc = ctrl.GetAdditionalData(ref input_point_candidates);
            ipc.end_time.seconds = -1.0;
            ipc.prev_select = closest;
            ipc.stick_to_subspace = closest.GetSubspace();
            closest.FlashHiddenEdges();

            CustomHint(ctrl, hint);
        }

        /// <summary>
        /// Refreshes everything that depends on the model's scale or pose: snap step, section
        /// plane, model scale and ground hole. It then bumps the selection version so the display
        /// rebuilds. more_changes_coming skips the version bump and the skybox update.
        /// </summary>
        public static void ChangedTopLevelScalePositionRotation(bool more_changes_coming=false,
                                                            bool screen_is_black=false)
        {
            ChangedSnapDistance();
            T_SectionPlane.FixSectionPlanePositionRotation();
            model.ChangedModelScale();
            model.ChangeHoleInGround();

            if(!more_changes_coming && selection != null && selection.currently_selected != null)
                selection.currently_selected.ChangeVersion();

            /* This writes the rotation of the Custom Skybox to match the current model
             * top-level orientation.
             * To prevent it triggering a second ChangedTopLevelScalePositionRotation,
             * only do it here at the end.
             */
            if(!more_changes_coming)
                SkyboxPicker.FixCustomSkyboxOrientation(screen_is_black);
        }

        /// <summary>
        /// Current snap step in model units; 0.02 until ChangedSnapDistance first runs.
        /// </summary>
        private static double current_centimeter_scale = 0.02f;
        /// <summary>
        /// Picks the snap step from the model's snap scale and size. glob_factor is brought between
        /// 0.7 and 7 times pow10, and the step is 0.05, 0.02 or 0.01 of pow10 depending on the
        /// ratio. glob_factor 1.0 keeps pow10 at 1, and factor 1.0 gives 0.01; 0.5 gives pow10 0.1
        /// and factor 5, so 0.005.
        /// </summary>
        private static void ChangedSnapDistance()
        {
            /* current_centimeter_scale: the length of the steps to which distances get rounded,
               in meters, or based on feet and inches when the model.length_format
               is engineering, architectural or fractional. */

            double pow10 = 1;       // a power of 10 such that glob_factor is between
                                    // 'pow10' and '10*pow10'.
            double glob_factor = model.snap_scale / 0.0175 / model.transform.localScale.y;
            switch(model.length_format)
            {
            case Model.LengthFormat.Engineering:
            case Model.LengthFormat.Architectural:
            case Model.LengthFormat.Fractional:
                // The imperial formats work in feet first.
                glob_factor /= 0.3048;
                break;
            default:
                break;
            }
            while(glob_factor < 0.7 / pow10)
                pow10 *= 10;
            pow10 = 1.0 / pow10;
            while(glob_factor > 7 * pow10)
                pow10 *= 10;
            /* Now glob_factor is aligned between 'pow10' and '10*pow10'; both included
               with the 0.7 and 7 factors above. */

            current_centimeter_scale = pow10;
            double factor = glob_factor / (pow10);
            
            /* choose the step as 0.05, 0.02 or 0.01 times 'pow10', depending on 'factor' */
            if(factor > 2.8)
                current_centimeter_scale *= 0.05;
            else if(factor > 1.4)
                current_centimeter_scale *= 0.02;
            else
                current_centimeter_scale *= 0.01;

            switch(model.length_format)
            {
            case Model.LengthFormat.Engineering:
                /* convert the scale from a length in feet to a length in meters*/
                current_centimeter_scale *= 0.3048;
                break;
            case Model.LengthFormat.Architectural:
            case Model.LengthFormat.Fractional:
                // Steps of about half a foot or more stay foot-based. Smaller ones switch to inch
                // steps chosen by glob_factor: 1/8, 1/4, 1/2, 1, 2 or 6 inches, expressed in
                // meters.
                if(current_centimeter_scale > 0.49)
                    /* if 1 increment == 1/x feet, convert scale from feet to metre*/
                    current_centimeter_scale *= 0.3048;
                else
                {
                    /* otherwise, we're dealing with fractional inch values */
                    if     (glob_factor < 0.45) current_centimeter_scale = 0.003175;
                    else if(glob_factor < 0.9 ) current_centimeter_scale = 0.00635;
                    else if(glob_factor < 1.8 ) current_centimeter_scale = 0.0127;
                    else if(glob_factor < 3.6 ) current_centimeter_scale = 0.0254;
                    else if(glob_factor < 7.5 ) current_centimeter_scale = 0.0508;
                    else                        current_centimeter_scale = 0.1524;
                }
                break;
            }
            // Lets the selection recompute its scale-dependent distances.
            selection.ChangedTopLevelScale(model);
        }

        // ------------------------------------------------------------

        protected static Vector3d GetHeadPosition()
        {
            // Head position in model-local coordinates.
            var h = Baroque.GetHeadTransform().position;
            h = model.transform.InverseTransformPoint(h);
            return (Vector3d)h;
        }

        // ------------------------------------------------------------

        private static Controller OtherController(Controller follow_ctrl, Controller[] controllers)
        {
            // First controller that is not follow_ctrl; when follow_ctrl is null, that is the
            // first controller.
            foreach(var c in controllers)
                if(c != follow_ctrl)
                    return c;
            return null;
        }

        /// <summary>
        /// True only on a frame when the trigger is held and its bit was clear in the previous
        /// frame's mask.
        /// </summary>
        protected static bool PressDown(Controller controller)
        {
            return controller.triggerPressed &&
                            (pressing_status & (1 << controller.index)) == 0;
        }

        protected static bool StillPressingDown(Controller controller)
        {
            return controller.triggerPressed;
        }

        /// <summary>
        /// Clearing the bit in the next frame's mask makes the same held trigger report PressDown
        /// again on the next frame.
        /// </summary>
        protected static void RepeatPressDownNextFrame(Controller controller)
        {
            if(PressDown(controller))
                pressing_status_next_frame &= ~(1 << controller.index);
        }

        /// <summary>
        /// True while the remembered controller's trigger is held before the double-click deadline.
        /// </summary>
        protected static bool PressDownDoubleClick()
        {
            return doubleclick_ctrl != null &&
                   doubleclick_ctrl.triggerPressed &&
                   BaroqueUI.Timed.time < next_doubleclick_time;
        }

        public static Vector3d GetPos(Controller controller)
        {
            // Controller position in model-local coordinates, replaced by zero when not finite.
            Vector3d p = (Vector3d)model.transform.InverseTransformPoint(controller.position);
            return CheckFinite.IsFinite(p) ? p : Vector3d.zero;
        }
        public static Quaternion GetRot(Controller controller)
        {
            // Controller rotation relative to the model.
            return Quaternion.Inverse(model.transform.rotation) * controller.rotation;
        }
        protected static Quaternion GetRotConstrained(Controller controller, AffineSubspace subspace)
        {
            // On a plane, the pointer faces along the plane normal, flipped to agree with the
            // controller's forward, with the controller's up as the up hint. On a line, it faces
            // along the controller's forward projected perpendicular to the axis.
            Quaternion r = GetRot(controller);

            if(subspace is Plane)
            {
                Vector3 normal = (Vector3)((Plane)subspace).normal;
                Vector3 up = r * Vector3.up;
                if(Vector3.Dot(normal, r * Vector3.forward) < 0)
                    normal = -normal;
                r = Quaternion.LookRotation(normal, up);
            }
            else if(subspace is Line)
            {
                Vector3 axis = (Vector3)((Line)subspace).axis;
                Vector3 up = r * Vector3.up;
                Vector3 dir = r * Vector3.forward;
                dir = Vector3.ProjectOnPlane(dir, axis);
                r = Quaternion.LookRotation(dir, up);
            }
            return r;
        }

        protected static void ContinueButSwitchFollowCtrl(Controller ctrl)
        {
            // Keeps the current action but follows another controller.
            follow_ctrl = ctrl;
        }

        // ------------------------------------------------------------

        private void Tb_ScrollWheelMoved(Controller controller, ref float scroll_y, float from_joystick)
        {

            // The controller's selected tool gets the event first, through HandleCustomJoystick.
            var tb = tsel_ui.GetTool(controller);
            if(tb != null && tb.HandleCustomJoystick(controller))
                return;

            // Joystick: below 0.6 resets the repeat timer, and above 0.82 steps at once, again
            // after 0.45 s, then every 0.15 s. Between the two thresholds nothing changes. Each
            // step clears scroll_y and pulses.
            if(from_joystick != 0)
            {
                /* joystick moved: we slowly advance between cache bars */
                if(Mathf.Abs(from_joystick) < 0.6f)
                    end_joystick_tick = Time.NegativeInfinity;
                else if(Mathf.Abs(from_joystick) > 0.82f)
                {
                    if(BaroqueUI.Timed.time > end_joystick_tick)
                    {
                        if(end_joystick_tick == Time.NegativeInfinity)
                            end_joystick_tick = BaroqueUI.Timed.time + 0.45f;
                        else
                            end_joystick_tick = BaroqueUI.Timed.time + 0.15f;

                        scroll_y = 0;
                        MoveScrollWheel(from_joystick > 0);
                        controller.HapticPulse(500);
                    }
                }
            }
            else if(scroll_y > 0.33f)
            {
                // Touchpad: each step past 0.33 subtracts 0.396, so leftover motion carries over;
                // 0.5 steps once and leaves 0.104.
                scroll_y -= 0.33f * 1.2f;
                MoveScrollWheel(true);
                controller.HapticPulse(500);
            }
            else if(scroll_y < -0.33f)
            {
                scroll_y += 0.33f * 1.2f;
                MoveScrollWheel(false);
                controller.HapticPulse(500);
            }
        }
        /// <summary>
        /// Shows tool text with no scroll handler.
        /// </summary>
        protected void SetTextOnControllersNoWheel(string rich_text)
        {
            SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.Tool, rich_text);
        }
        /// <summary>
        /// Shows tool text and routes scroll-wheel events to Tb_ScrollWheelMoved on this tool.
        /// </summary>
        protected void SetTextOnControllersWithWheel(string rich_text)
        {
            SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.Tool, rich_text,
                                                        Tb_ScrollWheelMoved);
        }
        public static void RemoveTextOnControllers()
        {
            // Hides the tool text on the controllers.
            SceneLoader.Get<TextOnController>().Deactivate(TextOnController.Usage.Tool);
        }
    }
}

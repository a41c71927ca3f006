/*
 * Implements the eraser tool and its popup menu commands. Each hover frame, HandleHover decides
 * what lies under the controller (a guide point, a text entity, a note line, a section plane or
 * geometry), highlights it, shows a hint, and on trigger press either erases at once or starts a
 * drag. While dragging, HandleDrag adds every item passed over to the shared selection, or
 * forwards to a note-line eraser; HandleAccept then sends the unlocked selection with a delete
 * command, and HandleCancel restores the selection saved at press time. The menu commands (hide,
 * unhide all, cut, paste in place) build the same kind of operation list: pick messages, then a
 * command, then one of the KApplyGeometry objects that InitializeTool prebuilds, so InitializeTool
 * must run before any of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4
{
    using Select = Selection.Select;
    using SelectOnFace = Selection.SelectOnFace;
    using SelectAlongEdge = Selection.SelectAlongEdge;
    using SelectVertex = Selection.SelectVertex;
    using SelectVoid = Selection.SelectVoid;

    public class T_Eraser : ToolBase
    {
        /// <summary>
        /// InitializeTool uses this pointer's GameObject as the visual for the prebuilt "Hide"
        /// operation.
        /// </summary>
        public O_Pointer hidePointer;
        public GameObject unhideAllIcon;

        /// <summary>
        /// Non-null only while a note line is being erased. While set, HandleDrag, HandleAccept and
        /// HandleCancel forward to it and skip all selection handling.
        /// </summary>
        T_Note.Erase note_erase;
        /// <summary>
        /// Set to the hovered kind only on the press frame and reset to Unknown on every other
        /// hover frame, so during a drag it records what the press started.
        /// </summary>
        EraseKind erase_kind;
        /// <summary>
        /// Copy of the selection taken when a non-Selection erase replaces it with the hovered
        /// item. Accept or cancel puts it back; it stays null for Selection erases.
        /// </summary>
        Select[] original_selection;
        /// <summary>
        /// Text display found by the last PickTextEntity call, or null. It is what a TextEntity
        /// press erases.
        /// </summary>
        TextNoteDisplay erase_dpy;
        /// <summary>
        /// Position of the last vertex whose edges were added during a drag. Repeated frames over
        /// the same vertex therefore do not expand it again.
        /// </summary>
        Vector3d _cache_vertex;

        enum EraseKind { Unknown, Single, Selection, SectionPlane, GuidePoint, NoteLine, TextEntity }

        /// <summary>
        /// The four operations are prebuilt in InitializeTool and appended after the command in
        /// each operation list.
        /// </summary>
        KApplyGeometry apply_erase;
        KApplyGeometry apply_hide;
        KApplyGeometry apply_unhide_all;
        KApplyGeometry apply_paste_in_place;


        /// <summary>
        /// The enum's name is appended to the tool name, e.g. Single gives "T_EraserSingle".
        /// </summary>
        protected override string GetStatToolName()
        {
            return "T_Eraser" + erase_kind.ToString("F");
        }

        /// <summary>
        /// Priority order: a guide point within vertex snapping distance wins, then a text entity,
        /// then whatever FindClosest returns. Returns true only when the press should start a drag
        /// (note line or geometry).
        /// </summary>
        protected override bool HandleHover(Controller ctrl)
        {
            EraseKind kind;
            string hint;
            Select sel = null;

            // With no guide point the distance stays infinite, so both distance tests below fail.
            double guide_dist = double.PositiveInfinity;
            if (explicit_guide_point != null)
                guide_dist = (explicit_guide_point.GetPosition() - GetPos(ctrl)).magnitude;
            explicit_guide_point_used = Timed.time;
            // The tape-measure marker appears within a wider scaled radius than the one needed to
            // actually target the guide point.
            if (guide_dist < selection.ScaleDistanceCtrl(0.4))
                OverlayPointer(
                    explicit_guide_point.GetPosition(), Quaternion.identity,
                    selection.inputPointFromTapeMeasurePrefab);

            if (guide_dist < selection.DistanceVertexMin()) {

                kind = EraseKind.GuidePoint;
                hint = "remove guide point";

                Vector3d p = explicit_guide_point.GetPosition();

                OverlayPointer(p, GetRot(ctrl), 0.022f);
                CustomHint(ctrl, hint);

                AlignmentHapticFeedback(new AffineSpace.SinglePoint(p), ctrl);
            }
            else if (PickTextEntity(ctrl)) {

                kind = EraseKind.TextEntity;
                hint = "remove text";

                OverlayPointer(GetPos(ctrl), GetRot(ctrl), 0.022f);
                CustomHint(ctrl, hint);
            }
            else {
                // Hover uses the drag mask 40 plus bit 128, so hovering can target items that
                // HandleDrag never adds.
                int edgemask = 40;
                edgemask |= 128;
                sel = FindClosest(ctrl, edgemask);
                AlignmentHapticFeedback(sel, ctrl);


                Vector3d nlhit = Vector3d.zero;
                // Note lines are only tested when FindClosest found nothing (SelectVoid).
                if (sel is SelectVoid && SceneLoader.Get<NoteLines>().HoverOverNodeLine(
                        GetPos(ctrl), selection.DistanceEdgeMin(), out nlhit)) {

                    kind = EraseKind.NoteLine;
                    hint = "erase note";
                    OverlayPointer(sel.GetPoint(), GetRot(ctrl), 0.022f);
                    OverlayPointer(nlhit, GetRot(ctrl), selection.snatchIconPrefabs[0]);
                }
                else if (sel is T_SectionPlane.SelectSectionPlane) {
                    kind = EraseKind.SectionPlane;
                    hint = sel.GetText("remove ");

                    FlashFlat(ctrl, sel, Selection.DELETE_COLOR);
                    OverlayPointer(sel.GetPoint(), GetRotConstrained(ctrl, sel.GetSubspace()));
                }
                else {
                    // Pointing at an item already selected, or at empty space while a selection
                    // exists, means the whole current selection is erased.
                    bool erase_existing_selection = selection.IsSelected(sel);
                    bool erase_entire_selection = sel is SelectVoid && selection.HasSelection();

                    List<SelectAlongEdge> msel = null;
                    // A vertex counts as selected if any of its edges is selected. With exactly
                    // one edge, it is treated as that edge.
                    if (sel is SelectVertex) {
                        msel = ((SelectVertex)sel).FindEdges();
                        foreach (var merged_sel in msel)
                            erase_existing_selection = erase_existing_selection || selection.IsSelected(merged_sel);
                        if (msel.Count == 1)
                            sel = msel[0];
                    }

                    if (erase_existing_selection)
                        overlay_selection_color = DeleteColor();
                    else if (msel != null) {      /* to loop over them if there are several */
                        // A vertex with several edges flashes each of them.
                        foreach (var one_sel in msel)
                            FlashFlat(ctrl, one_sel, DeleteColor());
                    }
                    else if (sel.IsLocked())
                        FlashFlat(ctrl, sel, Selection.LOCKED_GROUP_COLOR);
                    else
                        FlashFlat(ctrl, sel, DeleteColor());

                    hint = "erase ";
                    if (erase_existing_selection | erase_entire_selection) {

                        kind = EraseKind.Selection;
                        hint += "selection";
                    }
                    else {
                        kind = EraseKind.Single;
                        if (sel is SelectOnFace)
                            hint += "face";
                        else if (sel is SelectAlongEdge)
                            hint += "edge";
                        else if (sel is SelectVertex)
                            hint += "edges";
                        else {
                            hint = sel.GetText(hint);
                            // The hint is passed by reference so the lock check can amend it.
                            sel.IsLocked(ref hint);
                        }
                    }
                    OverlayPointer(sel.GetPoint(), GetRot(ctrl), 0.022f);
                    sel.FlashSnatchIcon(true);
                }
                CustomHintSticky(ctrl, sel, hint);
            }


            // Cleared first so the kind is only recorded on a frame where the trigger was pressed.
            erase_kind = EraseKind.Unknown;
            if (PressDown(ctrl)) {
                erase_kind = kind;
                note_erase = null;
                original_selection = null;

                // Section planes, guide points and text entities are erased immediately; returning
                // false means no drag follows.
                if (kind == EraseKind.SectionPlane) {
                    ((T_SectionPlane.SelectSectionPlane)sel).Erase();
                    return false;
                }
                else if (kind == EraseKind.GuidePoint) {
                    explicit_guide_point = null;
                    return false;
                }
                else if (kind == EraseKind.NoteLine) {
                    note_erase = new T_Note.Erase();
                    return true;
                }
                else if (kind == EraseKind.TextEntity) {
                    T_Text.Erase(erase_dpy);
                    return false;
                }
                else {
                    // An infinite x coordinate never equals a real vertex, so the first vertex
                    // reached during the drag is always expanded.
                    _cache_vertex = new Vector3d(double.PositiveInfinity, 0, 0);
                    // For a single erase, the user's selection is saved and replaced by just the
                    // hovered item. A Selection erase leaves the selection as the target.
                    if (kind != EraseKind.Selection) {
                        original_selection = selection.currently_selected.ToArray();
                        selection.ClearSelection();
                        EnsureSelection(sel);
                    }
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Adds the item to the shared selection and returns true if anything new was added. A
        /// vertex is expanded recursively into its edges, but only when it differs from
        /// _cache_vertex.
        /// </summary>
        bool EnsureSelection(Select sel)
        {
            bool added = false;
            if (sel is SelectVertex) {     /* add the 2 or 3 edges around the vertex */
                if (sel.GetPoint() != _cache_vertex) {
                    _cache_vertex = sel.GetPoint();
                    var msel = ((SelectVertex)sel).FindEdges();
                    foreach (var one_sel in msel)
                        added |= EnsureSelection(one_sel);
                }
            }
            else if (selection.EnsureSelection(sel)) {
                added = true;
            }
            return added;
        }


        /// <summary>
        /// Returns true if a text entity is near the controller, highlighting it and leaving it in
        /// erase_dpy. When the hit collider is a sphere, its centre is converted from world space
        /// into the model transform's local space to place the marker icon.
        /// </summary>
        bool PickTextEntity(Controller ctrl)
        {
            Collider col;
            erase_dpy = T_Text.PickTextEntity(ctrl.position, out col);
            if (erase_dpy != null) {
                TextNotes.Highlight(erase_dpy, true);
                AlignmentHapticFeedback(new AffineSpace.SinglePoint(erase_dpy.d_textpivot), ctrl);

                var scol = col as SphereCollider;
                if (scol != null) {
                    var worldpos = scol.transform.TransformPoint(scol.center);
                    var lpos = model.transform.InverseTransformPoint(worldpos);
                    OverlayPointer((Vector3d)lpos, Quaternion.identity,
                                   selection.snatchIconPrefabs[0]);
                }
                return true;
            }
            return false;
        }


        Color DeleteColor()
        {
            return Selection.DELETE_COLOR;
        }


        /// <summary>
        /// Each drag frame adds the closest item under the narrower mask to the selection. A haptic
        /// pulse signals a new addition; otherwise normal alignment feedback is given. A Selection
        /// erase adds nothing and only switches the overlay to the delete color.
        /// </summary>
        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl=null)
        {
            if (note_erase != null) {
                note_erase.HandleDrag(follow_ctrl);
                return;
            }

            overlay_selection_color = DeleteColor();

            if (erase_kind == EraseKind.Selection)
                return;

            int edgemask = 40;
            Select sel = FindClosest(follow_ctrl, edgemask);

            bool add_selection = EnsureSelection(sel);

            if (add_selection)
                SendHapticPulse(follow_ctrl);
            else
                AlignmentHapticFeedback(sel, follow_ctrl);

            OverlayPointer(sel.GetPoint(), Quaternion.identity, selection.verySmallSpherePrefab,
                Selection.GetMaterial(overlay_selection_color));
        }


        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }

        /// <summary>
        /// Drops whatever the drag added and reinstates the selection saved at press time.
        /// </summary>
        protected override void HandleCancel()
        {
            if (note_erase != null) {
                note_erase.Cancel();
                note_erase = null;
            }

            if (original_selection != null) {
                selection.ClearSelection();
                selection.currently_selected.AddRange(original_selection);
            }
            original_selection = null;
        }

        protected override void HandleAccept()
        {
            if (note_erase != null) {
                note_erase.Accept();
                note_erase = null;
                return;
            }

            /* Really do the erasing. The difference between erase_kind's of
               Single and Selection is that the latter doesn't clear the
               selection at the end.
             */
            List<object> pickmsgs = new List<object>();
            // Pick messages are collected before the selection is cleared, and only from unlocked
            // items, so locked items are never erased.
            foreach (var sel in T_Select.GetUnlockedSelection())
                T_Select.AddPickMsg(pickmsgs, sel, false);

            if (erase_kind != EraseKind.Selection)
                selection.ClearSelection();
            // The saved selection is restored here, so with nothing to erase the early return
            // leaves the user's selection as it was before the press.
            if (original_selection != null) {
                selection.currently_selected.AddRange(original_selection);
                original_selection = null;
            }

            if (pickmsgs.Count == 0) return;
            // Operation list order: pick messages, then the delete command, then the prebuilt
            // apply object.
            pickmsgs.Add(new KSimpleCommand("edit_delete"));
            pickmsgs.Add(apply_erase);
            ExecuteOp.ExecuteOperations(pickmsgs, ExecuteOp.BlinkSelected.ForRemoval);

            selection.ClearSelection();
        }


        /// <summary>
        /// Must run before the erase, hide, unhide and paste commands, which read these fields
        /// through FindTool. Paste in place gets no visual object.
        /// </summary>
        protected override void InitializeTool()
        {
            apply_erase = KApplyGeometry.Prebuild("Erase", GetToolPrefab());
            apply_hide = KApplyGeometry.Prebuild("Hide", hidePointer.gameObject);
            apply_unhide_all = KApplyGeometry.Prebuild("Unhide all", unhideAllIcon);
            apply_paste_in_place = KApplyGeometry.Prebuild("Paste in place", null);
        }


        /// <summary>
        /// Static so other callers can reuse it; ToolMenuCommands appends it after its own items.
        /// "hide selection" is only actionable with an unlocked selection. The frame toggle flips
        /// the model flag and immediately rebuilds the group frames. The selected-edge options are
        /// appended last.
        /// </summary>
        public static List<PopupMenuItem> HideMenuItems()
        {
            bool has_many_sel = T_Select.AnyUnlockedSelection();
            var result = new List<PopupMenuItem> {
                new PopupMenuItem("hide selection",
                    PopupMenuItem.ActionIf(has_many_sel,
                                           ExecuteHide)),

                new PopupMenuItem("unhide all", ExecuteUnhideAll,
                                  "Unhide all hidden geometry\n"
                                + " at the current level"),

                new PopupMenuItem("show frame around groups",
                    PopupMenuItem.CheckedIf(model.frameAroundGroups),
                    () => { model.frameAroundGroups = !model.frameAroundGroups;
                            SceneLoader.Get<StaticGroupFrames>().UpdateGroupFrames(); },
                    "Draw a frame around non-nested\n"
                    + "groups (in red) and components (in purple).\n"
                    + "Can also be changed permanently in\n"
                    + "the settings, rendering page"),
            };
            result.AddRange(T_Select.GetSelectedEdgeOptions(false));
            return result;
        }

        /// <summary>
        /// Cut needs an unlocked selection and paste in place needs model.can_paste; then come a
        /// separator and the hide items.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            bool has_many_sel = T_Select.AnyUnlockedSelection();
            var result = new List<PopupMenuItem> {
                new PopupMenuItem("cut",
                    PopupMenuItem.ActionIf(has_many_sel,
                                           ExecuteCut),
                                  "Cut the selection and put\n"
                                + "it in an internal clipboard"),

                new PopupMenuItem("paste in place",
                    PopupMenuItem.ActionIf(model.can_paste,
                                           ExecutePasteInPlace),
                                  "Paste the most recently cut object\n"
                                + "at its original location (but possibly\n"
                                + "now inside a different group)"),

                PopupMenuItem.separator,
            };
            result.AddRange(HideMenuItems());
            return result;
        }

        /// <summary>
        /// No-op when nothing unlocked is selected. Otherwise it sends the items with "edit_hide"
        /// and clears the selection afterwards.
        /// </summary>
        public static void ExecuteHide()
        {
            List<object> pickmsgs = new List<object>();
            foreach (var sel in T_Select.GetUnlockedSelection())
                T_Select.AddPickMsg(pickmsgs, sel, false);

            if (pickmsgs.Count == 0) return;
            pickmsgs.Add(new KSimpleCommand("edit_hide"));
            pickmsgs.Add(FindTool<T_Eraser>().apply_hide);
            ExecuteOp.ExecuteOperations(pickmsgs, ExecuteOp.BlinkSelected.ForRemoval);
            selection.ClearSelection();
        }

        /// <summary>
        /// Needs no selection: the list holds only the command and its apply object, and selection
        /// blinking is ignored.
        /// </summary>
        public static void ExecuteUnhideAll()
        {
            List<object> pickmsgs = new List<object> {
                new KSimpleCommand("edit_unhide_all"),
                FindTool<T_Eraser>().apply_unhide_all,
            };
            ExecuteOp.ExecuteOperations(pickmsgs, ExecuteOp.BlinkSelected.Ignore);
        }

        static void ExecuteCut()
        {
            // Does nothing unless CheckRubyVersion(100200) succeeds.
            if (!SceneLoader.Get<NetworkConn>().CheckRubyVersion(100200))
                return;
            List<object> pickmsgs = new List<object>();
            foreach (var sel in T_Select.GetUnlockedSelection())
                T_Select.AddPickMsg(pickmsgs, sel, false);

            if (pickmsgs.Count == 0) return;
            pickmsgs.Add(new KSimpleCommand("edit_clipboard_cut"));
            pickmsgs.Add(FindTool<T_Eraser>().apply_erase);
            ExecuteOp.ExecuteOperations(pickmsgs, ExecuteOp.BlinkSelected.Ignore);
            // Enables the "paste in place" menu item from then on. It is reached only when
            // something was actually sent for cutting.
            model.can_paste = true;
        }

        /// <summary>
        /// Sends only the paste command and its apply object; no selection is involved.
        /// </summary>
        static void ExecutePasteInPlace()
        {
            List<object> pickmsgs = new List<object> {
                new KSimpleCommand("edit_clipboard_paste_in_place"),
                FindTool<T_Eraser>().apply_paste_in_place,
            };
            ExecuteOp.ExecuteOperations(pickmsgs, ExecuteOp.BlinkSelected.Ignore);
        }
    }
}

/*
 * Selects and deselects model items by touching them, and offers selection, group, soften and save
 * commands that other tools share. The press decides whether the drag adds or removes, based on
 * whether the first item was already selected; every item then swept applies the same operation. A
 * double-click on empty space, a subgroup or a face closes a group, opens the group or selects
 * adjacents. Edits go out as pick messages for each unlocked item, then the command, then a
 * prebuilt apply geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaroqueUI;

namespace VRSketch4
{
    using Select = Selection.Select;

    public class T_Select : ToolBase
    {
        /// <summary>
        /// Serialized messages; their int fields carry flags as 1 or 0, except id and the close
        /// level count.
        /// </summary>
        [Serializable]
        public class KSelectAdjacents { public string cmd = "select_adjacents"; public int all_connected; }
        [Serializable]
        public class KOpenCloseGroup { public string cmd = "edit_open_close_group"; public int id; public int close; public int cleanup_cut_intersections; }
        [Serializable]
        public class KSoftenEdges { public string cmd = "edit_soften_edges"; public int soft; }
        [Serializable]
        public class KSaveModel { public string cmd = "save_model"; public string name; }

        /// <summary>
        /// Built once in InitializeTool with a null prefab; other code reads them through the
        /// internal getters.
        /// </summary>
        internal KApplyGeometry apply_layer { get; private set; }
        internal KApplyGeometry apply_add_layer { get; private set; }
        internal KApplyGeometry apply_delete_layer { get; private set; }
        internal KApplyGeometry apply_rename_layer { get; private set; }
        internal KApplyGeometry apply_show_layer { get; private set; }
        internal KApplyGeometry apply_hide_layer { get; private set; }
        internal KApplyGeometry apply_layer_transfer_notes { get; private set; }
        internal KApplyGeometry apply_delete_scene { get; private set; }
        internal KApplyGeometry apply_rename_scene { get; private set; }
        KApplyGeometry apply_make_group, apply_explode, apply_soften;

        /// <summary>
        /// The item of the last press, compared with the next press to detect a double-click on the
        /// same item.
        /// </summary>
        Select last_pressed;
        /// <summary>
        /// Set at the press: true if the first item was unselected, so the whole drag adds; false
        /// means the whole drag removes.
        /// </summary>
        bool adding;

        protected override void InitializeTool()
        {
            apply_layer = KApplyGeometry.Prebuild("Apply layer", null);
            apply_add_layer = KApplyGeometry.Prebuild("Add layer", null);
            apply_delete_layer = KApplyGeometry.Prebuild("Delete layer", null);
            apply_rename_layer = KApplyGeometry.Prebuild("Rename layer", null);
            apply_show_layer = KApplyGeometry.Prebuild("Show layer", null);
            apply_hide_layer = KApplyGeometry.Prebuild("Hide layer", null);
            apply_layer_transfer_notes = KApplyGeometry.Prebuild("Move notes to layer", null);
            apply_delete_scene = KApplyGeometry.Prebuild("Delete scene", null);
            apply_rename_scene = KApplyGeometry.Prebuild("Rename scene", null);
            apply_make_group = KApplyGeometry.Prebuild("Make group", null);
            apply_explode = KApplyGeometry.Prebuild("Explode", null);
            apply_soften = KApplyGeometry.Prebuild("Soften edges", null);
        }

        // ---------- the tool: select by touching ----------

        protected override bool HandleHover(Controller ctrl)
        {
            var closest = FindClosest(ctrl, 33);
            bool selected = selection.IsSelected(closest);
            string hint;
            if (closest is Selection.SelectVoid)
                hint = !model.geometry.CurrentGroupIsTopLevel() ? "deselect all (double-click to close)" : "deselect all";
            else
            {
                hint = closest.GetText(selected ? "deselect " : "select ");
                if (closest.IsSubgroup(true))
                    hint += " (double-click to open)";
                FlashFlat(ctrl, closest, selected ? Selection.SELECTED_COLOR : Selection.ADD_COLOR);
                closest.FlashSnatchIcon(hovering: true);
            }
            CustomHintSticky(ctrl, closest, hint);
            OverlayPointer(closest.GetPoint(), GetRot(ctrl));

            if (!PressDown(ctrl))
                return false;
            // A double-click counts only if the same item was pressed both times and no sweep
            // happened in between.
            bool double_click = PressDownDoubleClick() && last_pressed != null && last_pressed.SameAs(closest);
            last_pressed = closest;
            if (closest is Selection.SelectVoid)
            {
                selection.ClearSelection();
                if (double_click)
                    ActionOpenCloseGroup(null, 1, cleanup_cut_intersections: false);
                // Returning false means no drag follows a click in empty space.
                return false;
            }
            if (double_click && closest.IsSubgroup(true))
            {
                selection.ClearSelection();
                // The group is opened through topggeom's group id.
                ActionOpenCloseGroup(((Selection.SelectGroup)closest).topggeom, 0, cleanup_cut_intersections: false);
                return false;
            }
            if (double_click && closest is Selection.SelectOnFace)
            {
                // all_connected is false, so only the adjacent geometry is requested.
                SelectAdjacents(new List<Select> { closest }, false);
                return false;
            }
            adding = !selected;
            ContinueSelection(closest);
            return true;
        }

        bool ContinueSelection(Select sel)
        {
            if (sel is Selection.SelectVoid)
                return false;
            if (sel is Selection.SelectVertex vertex)
                return vertex.FindEdges().Aggregate(false, (any, edge) => ContinueSelection(edge) | any);
            return adding ? selection.EnsureSelection(sel) : selection.RemoveSelection(sel);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            var closest = FindClosest(follow_ctrl, 33);
            // The pulse fires only when the selection actually changed, not on every frame over
            // the same item.
            if (ContinueSelection(closest))
            {
                SendHapticPulse(follow_ctrl, false);
                last_pressed = null;    // no double-click after a sweep
            }
            OverlayPointer(closest.GetPoint(), GetRot(follow_ctrl));
        }

        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            return SelectionToolMenuCommands(ctrl, true);
        }

        // ---------- selection helpers used by the other tools ----------

        public static List<Select> GetUnlockedSelection()
        {
            return selection.currently_selected.Where(s => !s.IsLocked()).ToList();
        }

        public static bool AnyUnlockedSelection()
        {
            return selection.currently_selected.Any(s => !s.IsLocked());
        }

        public static void AddPickMsg(List<object> msgs, Select sel, bool skip_locked = true)
        {
            /* the messages that make SketchUp pick the entity of 'sel' (before an edit_* command) */
            if (skip_locked && sel.IsLocked())
                return;
            switch (sel)
            {
            case Selection.SelectVertex v:
                // A vertex is picked through its edges, each handled with the same skip_locked.
                foreach (var edge in v.FindEdges())
                    AddPickMsg(msgs, edge, skip_locked);
                break;
            case Selection.SelectOnFace f:
                if (f.face != null)
                    msgs.Add(new T_Move.KPickFace { id = f.face.entity_id });
                break;
            case Selection.SelectAlongEdge e:
                msgs.Add(new T_Move.KPickEdge { v1 = KApplyGeometry.Vec3a(e.p1), v2 = KApplyGeometry.Vec3a(e.p2) });
                break;
            case Selection.SelectGroup g:
                // topggeom is preferred when set; otherwise ggeom is used, and nothing is added if
                // both are null.
                var ggeom = g.topggeom ?? g.ggeom;
                if (ggeom != null)
                    msgs.Add(new T_Move.KPickGroup { id = ggeom.gdef.group_id });
                break;
            }
        }

        static void ExecuteOnItems(IEnumerable<Select> items, object command, KApplyGeometry apply)
        {
            var msgs = new List<object>();
            foreach (var sel in items)
                AddPickMsg(msgs, sel);
            // If every item was locked or unpickable, nothing is sent at all, rather than sending
            // the command with no picks.
            if (msgs.Count == 0)
                return;
            msgs.Add(command);
            msgs.Add(apply);
            // The order is the picks, then the command, then the apply geometry.
            ExecuteOp.ExecuteOperations(msgs, ExecuteOp.BlinkSelected.Blink);
        }

        public static void SelectAdjacents(List<Select> faces, bool all_connected)
        {
            /* SketchUp finds the adjacent edges (or all connected geometry) and sends back the selection */
            var msgs = new List<object>();
            foreach (var sel in faces)
                AddPickMsg(msgs, sel, false);
            msgs.Add(new KSelectAdjacents { all_connected = all_connected ? 1 : 0 });
            SceneLoader.Get<NetworkConn>().ExecuteOperations(msgs, false);
        }

        public static void ActionOpenCloseGroup(GroupGeometry ggeom, int close, bool cleanup_cut_intersections)
        {
            /* close == 0: open 'ggeom'; close == n: close n levels of the currently opened groups */
            var msgs = new List<object>
            {
                new KOpenCloseGroup
                {
                    // An id of 0 is sent when no group is given, which is the form used to close
                    // levels.
                    id = ggeom == null ? 0 : ggeom.gdef.group_id,
                    close = close,
                    cleanup_cut_intersections = cleanup_cut_intersections ? 1 : 0,
                },
            };
            ExecuteOp.ExecuteOperations(msgs);
        }

        public static void ExecuteSave(string filename)
        {
            /* null: SketchUp asks for confirmation with the file name, and we come back here with it */
            var msgs = new List<object> { new KSaveModel { name = filename } };
            SceneLoader.Get<NetworkConn>().ExecuteOperations(msgs);
        }

        public static List<PopupMenuItem> GetSelectedEdgeOptions(bool separator)
        {
            var edges = GetUnlockedSelection().Where(s => s is Selection.SelectAlongEdge).ToList();
            // apply is null when no T_Select tool is found; the edge list is captured when the
            // menu is built.
            var apply = FindTool<T_Select>()?.apply_soften;
            var result = new List<PopupMenuItem>();
            if (separator)
                result.Add(PopupMenuItem.separator);
            result.Add(new PopupMenuItem("soften selected edges", PopupMenuItem.ActionIf(edges.Count > 0,
                () => ExecuteOnItems(edges, new KSoftenEdges { soft = 1 }, apply)),
                "Hide the selected edges between\nfaces, which look smooth"));
            result.Add(new PopupMenuItem("unsoften selected edges", PopupMenuItem.ActionIf(edges.Count > 0,
                () => ExecuteOnItems(edges, new KSoftenEdges { soft = 0 }, apply))));
            return result;
        }

        public List<PopupMenuItem> PrepareCommonMenuOptionsForAnyEditTool(IEnumerable<Select> hovered)
        {
            /* acts on the selection, or else on the items hovered when the menu was opened */
            var items = AnyUnlockedSelection() ? GetUnlockedSelection() : hovered.Where(s => !s.IsLocked()).ToList();
            var groups = items.Where(s => s.IsSubgroup()).ToList();
            return new List<PopupMenuItem>
            {
                new PopupMenuItem("make group", PopupMenuItem.ActionIf(items.Count > 0,
                    () => ExecuteOnItems(items, new KSimpleCommand("edit_make_group"), apply_make_group)),
                    "Make a group with the selection\nor the item under the controller"),
                new PopupMenuItem("explode", PopupMenuItem.ActionIf(groups.Count > 0,
                    () => ExecuteOnItems(groups, new KSimpleCommand("edit_explode"), apply_explode))),
                PopupMenuItem.separator,
                new PopupMenuItem("save model", () => ExecuteSave(null), "Save the model in SketchUp"),
            };
        }

        public IEnumerable<PopupMenuItem> SelectionToolMenuCommands(Controller ctrl, bool group_commands)
        {
            bool any = selection.HasSelection();
            var items = new List<PopupMenuItem>
            {
                new PopupMenuItem("select all", () => SceneLoader.Get<NetworkConn>().ExecuteOperations(
                    new List<object> { new KSimpleCommand("select_all") }, false)),
                new PopupMenuItem("deselect all", PopupMenuItem.ActionIf(any, selection.ClearSelection)),
                new PopupMenuItem("select connected", PopupMenuItem.ActionIf(any,
                    () => SelectAdjacents(selection.currently_selected.ToList(), true)),
                    "Add all the geometry connected\nto the selection"),
            };
            if (group_commands)
            {
                // This is non-null only when exactly one item is selected and it is a group.
                var sel = selection.currently_selected.Count == 1 ? selection.currently_selected.First() as Selection.SelectGroup : null;
                items.Add(PopupMenuItem.separator);
                // The selection is cleared before the group is opened, as on a double-click.
                items.Add(new PopupMenuItem("open group", PopupMenuItem.ActionIf(sel != null && sel.IsSubgroup(true),
                    () => { selection.ClearSelection(); ActionOpenCloseGroup(sel.topggeom, 0, false); })));
                items.Add(new PopupMenuItem("close group", PopupMenuItem.ActionIf(!model.geometry.CurrentGroupIsTopLevel(),
                    () => { selection.ClearSelection(); ActionOpenCloseGroup(null, 1, false); })));
            }
            return items;
        }
    }
}

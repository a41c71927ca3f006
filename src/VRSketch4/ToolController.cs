/*
 * Tracks, for one hand controller, which toolbox slot is selected and which tool object is live on
 * it. ActivateTool looks the slot up through the selection UI and calls SwitchToToolOnController
 * only when the resulting tool differs from the one switched in last time. ForceSwitching clears
 * that memory so the next ActivateTool switches even to the same tool.
 */
using UnityEngine;
using BaroqueUI;
using VRSketch4.Dialog;

namespace VRSketch4
{
    public class ToolController
    {
        public ToolSelectionUI tsel_ui;
        public BaroqueUI.Controller ctrl;
        public int selected_tool { get; private set; }
        public ToolBase tool;
        public ToolBase prev_tool;

        /// <summary>
        /// Sets slot 0 as the starting selection; the tool itself stays unset until ActivateTool
        /// runs.
        /// </summary>
        public void Initialize(ToolSelectionUI tsel_ui, BaroqueUI.Controller ctrl)
        {
            this.tsel_ui = tsel_ui;
            this.ctrl = ctrl;
            this.selected_tool = 0;
        }

        public void ActivateTool()
        {
            tool = tsel_ui.GetTool(selected_tool);
            // Without this comparison, every reactivation would re-run the switch on the
            // controller; DeactivateTool clears tool but not prev_tool, so an unchanged slot is
            // not switched again.
            if (tool != prev_tool)
            {
                prev_tool = tool;
                tool.SwitchToToolOnController(ctrl);
            }
        }

        public void ForceSwitching()
        {
            prev_tool = null;
        }
        
        public void DeactivateTool()
        {
            Cancel();
            tool = null;
        }

        public void Cancel()
        {
            if (tool != null) tool.Cancel();
        }

        public override string ToString()
        {
            return string.Format("[ToolController {0} {1}]", selected_tool, tool);
        }

        public void SetSelectedTool(int index, string tool_name)
        {
            // A breadcrumb is logged only when the index actually changes.
            if (selected_tool != index)
            {
                selected_tool = index;
                ReportTool(ctrl, tool_name);
            }
        }

        public static void ReportTool(Controller ctrl, string tool_name)
        {
            SentrySdk.AddBreadcrumb(string.Format("Tool{0}: {1}", ctrl.index, tool_name));
        }

        public bool HasEditTool()
        {
            return tsel_ui.GetTool(selected_tool).IsEditTool();
        }
    }
}

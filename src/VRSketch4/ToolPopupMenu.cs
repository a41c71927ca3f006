/*
 * Builds and shows the popup menu opened by a controller's menu button. ActionMenuClick stacks
 * several command groups into one list: common edit commands for the hovered, directly editable
 * selections, the active tool's own commands, section plane and guide point commands, a video-stop
 * group, a mute toggle in multiplayer, and video record or playback controls. Groups join through
 * MergeBelow or MergeAbove, which add a separator only between non-empty groups. Hover selections
 * are kept per controller and are emptied together by ClearHoverSelections.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BaroqueUI;
using UnityEngine;
using UnityEngine.Events;
using VRSketch4.Dialog;

namespace VRSketch4
{
    public static class ToolPopupMenu
    {
        /// <summary>
        /// One list per controller, reached through Controller.GetAdditionalData, which is given
        /// this array by reference.
        /// </summary>
        static List<Selection.Select>[] hover_selections;

        public static void ClearHoverSelections()
        {
            if (hover_selections != null)
                foreach (var lst in hover_selections)
                    if (lst != null)
                        lst.Clear();
        }

        public static void AddHoverSelection(Controller ctrl, Selection.Select closest)
        {
            ctrl.GetAdditionalData(ref hover_selections).Add(closest);
        }

        /// <summary>
        /// Appends lst2 after lst1. For example, lst1 [A] and lst2 [B, C] give [A, separator, B,
        /// C], while an empty lst1 gives just [B, C] and an empty lst2 leaves lst1 unchanged.
        /// </summary>
        static void MergeBelow(List<PopupMenuItem> lst1, IEnumerable<PopupMenuItem> lst2)
        {
            if (lst2.Any())
            {
                if (lst1.Count > 0) lst1.Add(PopupMenuItem.separator);
                lst1.AddRange(lst2);
            }
        }
        /// <summary>
        /// Prepends lst2 and puts the separator at index cnt2, right after the inserted items, only
        /// when lst1 already had items. For example, lst1 [A] and lst2 [B, C] become [B, C, A], and
        /// since 3 &gt; 2 the result is [B, C, separator, A].
        /// </summary>
        static void MergeAbove(List<PopupMenuItem> lst1, IEnumerable<PopupMenuItem> lst2)
        {
            var cnt2 = lst2.Count();
            if (cnt2 > 0)
            {
                lst1.InsertRange(0, lst2);
                if (lst1.Count > cnt2)
                    lst1.Insert(cnt2, PopupMenuItem.separator);
            }
        }

        static void AddCommandsForRecordOrPlay(List<PopupMenuItem> all_cmds)
        {
            var netconn = SceneLoader.Get<NetworkConn>();
            // Recording states add their item below the other commands and playback states add
            // theirs above them; any other state adds nothing.
            switch (netconn.IsRecordingOrPlayingVideo())
            {
                // Both paused blink states offer the same unpause command.
                case NetworkConn.RecordOrPlay.RecordPausedBlink1 :  /* and */
                case NetworkConn.RecordOrPlay.RecordPausedBlink2:
                    MergeBelow(all_cmds, new[] {
                        new PopupMenuItem("<color=#980000>VR video: start recording</color>",
                                          netconn.UnpauseVideoRecording),
                    });
                    break;
                case NetworkConn.RecordOrPlay.Record:
                    MergeBelow(all_cmds, new[] {
                        new PopupMenuItem("<color=#980000>VR video: stop recording</color>",
                                          netconn.StopVideo),
                    });
                    break;
                case NetworkConn.RecordOrPlay.Play:
                    MergeAbove(all_cmds, new[] {
                        new PopupMenuItem("<color=#4c50ff>VR video: stop</color>",
                                          netconn.StopVideo),
                    });
                    break;
                case NetworkConn.RecordOrPlay.DonePlaying:
                    MergeAbove(all_cmds, new[] {
                        new PopupMenuItem("<color=#209e00>VR video: replay</color>",
                                          netconn.ReplayVideo)
                    });
                    break;
            }
        }

        static void AddCommandsForCloudNetworking(Controller ctrl, List<PopupMenuItem> all_cmds)
        {
            VRSketchCloud.MultiPlayer mp;
            var netconn = SceneLoader.Get<NetworkConn>();
            // The item shows as checked while voice is not being sent, and clicking it flips the
            // sending flag.
            if (netconn.IsConnectedMultiplayer(out mp))
            {
                MergeAbove(all_cmds, new[] {
                    new PopupMenuItem("mute", PopupMenuItem.CheckedIf(!mp.IsSendingVoiceData), delegate {
                        mp.IsSendingVoiceData = !mp.IsSendingVoiceData;
                    }, "when you are muted,\nother people cannot hear you")
                });
            }
        }

        public static void ActionMenuClick(Controller controller, ToolBase tool)
        {
            // A tool with its menu button disabled gets no popup at all.
            if (!tool.EnableMenuButton())
                return;

            List<PopupMenuItem> all_cmds;
            if (tool.IsEditTool())
            {
                // Edit tools start from the common menu that the select tool builds from this
                // controller's hovered selections, keeping only the directly editable ones.
                all_cmds = ToolBase.FindTool<T_Select>().PrepareCommonMenuOptionsForAnyEditTool(
                   controller.GetAdditionalData(ref hover_selections).Where(item => item.IsDirectlyEditable()));
            }
            else
            {
                all_cmds = new List<PopupMenuItem>();
            }

            var tool_cmds = tool.ToolMenuCommands(controller);
            // A null list from the tool cancels the popup entirely, whereas an empty list still
            // shows the other groups.
            if (tool_cmds == null)
                return;
            MergeBelow(all_cmds, tool_cmds);

            var section_plane_cmds = new List<PopupMenuItem>();
            T_SectionPlane.AddSectionPlaneCommands(section_plane_cmds);
            T_TapeMeasure.AddGuidePointCommands(section_plane_cmds);
            // Because each group is merged above what is already there, later MergeAbove calls end
            // up higher: the mute toggle sits above the section plane commands, and the playback
            // items sit above the mute toggle.
            MergeAbove(all_cmds, section_plane_cmds);

            if (PhotoImageFrame.video_recording != null)
            {
                MergeBelow(all_cmds, PhotoImageFrame.StopVideoMenuCommands());
            }

            AddCommandsForCloudNetworking(controller, all_cmds);

            AddCommandsForRecordOrPlay(all_cmds);

            // A placeholder with no action means the popup never opens empty.
            if (all_cmds.Count == 0)
                all_cmds.Add(new PopupMenuItem("<i>no options</i>", (UnityEngine.Events.UnityAction)null));

            PopupMenu.ShowPopup(controller, all_cmds, 0f, false);
        }
    }
}

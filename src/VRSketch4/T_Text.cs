/*
 * Lets the controller place a new text note or drag an existing one, then opens the
 * sound-recording dialog for that note. HandleHover looks for a note within PICK_RADIUS of the
 * controller. A press on a note starts a move that keeps the grab offset; a press elsewhere starts
 * a new note at the snapped point. HandleDrag updates new_position each frame. HandleAccept sends
 * one KMoveText operation paired with its prebuilt apply entry. A moved note gets its dialog at
 * once; a new note gets it only after a later text_notes_updated event finds the note at the
 * stored position. The static Erase goes through the same operation path.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4
{
    public class T_Text : ToolBase
    {
        [Serializable]
        public class KMoveText
        {
            /// <summary>
            /// Command name carried in the serialized operation sent through ExecuteOp.
            /// </summary>
            public string cmd = "edit_move_text";
            public int id;              // 0: a new text
            public double[] v1;         // new position, or null to keep it
            public string text;         // new text, or null to keep it
            public int record;          // 1: a sound recording was added, -1: it was erased
            /// <summary>
            /// Set to 1 by Erase to remove the note with this id; it stays 0 for adds and moves.
            /// </summary>
            public int erase;
        }

        /// <summary>
        /// Radius of the sphere around a point within which a note's collider counts as touched.
        /// </summary>
        const float PICK_RADIUS = 0.035f;

        internal KApplyGeometry apply_record_set { get; private set; }
        internal KApplyGeometry apply_record_erase { get; private set; }
        KApplyGeometry apply_add_text, apply_move_text, apply_erase_text;

        TextNoteDisplay moving;     // null when adding a new text
        Vector3d grab_offset, new_position;
        Controller pressed_ctrl;
        Vector3d added_position;    // the new text, whose sound dialog opens once the text is shown

        protected override void InitializeTool()
        {
            apply_record_set = KApplyGeometry.Prebuild("Record sound", null);
            apply_record_erase = KApplyGeometry.Prebuild("Erase sound", null);
            apply_add_text = KApplyGeometry.Prebuild("Add text", GetToolPrefab());
            apply_move_text = KApplyGeometry.Prebuild("Move text", GetToolPrefab());
            apply_erase_text = KApplyGeometry.Prebuild("Erase text", null);
        }

        /// <summary>
        /// Checks every layer (~0) and includes trigger colliders. It returns the first collider
        /// whose parents carry a TextNoteDisplay. OverlapSphere results are not sorted by distance,
        /// so with two notes in range either may be returned.
        /// </summary>
        public static TextNoteDisplay PickTextEntity(Vector3 position, out Collider collider)
        {
            foreach (var col in Physics.OverlapSphere(position, PICK_RADIUS, ~0, QueryTriggerInteraction.Collide))
            {
                var dpy = col.GetComponentInParent<TextNoteDisplay>();
                if (dpy != null)
                {
                    collider = col;
                    return dpy;
                }
            }
            collider = null;
            return null;
        }

        public static void Erase(TextNoteDisplay dpy)
        {
            // Operation lists pair each KMoveText with the apply entry that follows it; the tool
            // is fetched because this method is static.
            var ops = new List<object> { new KMoveText { id = dpy.entity_id, erase = 1 }, FindTool<T_Text>().apply_erase_text };
            ExecuteOp.ExecuteOperations(ops, ExecuteOp.BlinkSelected.Ignore);
        }

        protected override bool HandleHover(Controller ctrl)
        {
            var dpy = PickTextEntity(ctrl.position, out _);
            if (dpy != null)
            {
                TextNotes.Highlight(dpy, true);
                CustomHint(ctrl, "move text");
                OverlayPointer(GetPos(ctrl), GetRot(ctrl));
                // Until the trigger is pressed, hovering only highlights and hints; returning true
                // starts the drag.
                if (!PressDown(ctrl))
                    return false;
                moving = dpy;
                new_position = dpy.d_textpivot;
                // Keeps the note from jumping to the controller: pivot (1,0,0) and controller
                // (0.9,0,0) give offset (0.1,0,0), so moving the controller to (0.5,0,0) puts the
                // note at (0.6,0,0).
                grab_offset = new_position - GetPos(ctrl);
                pressed_ctrl = ctrl;
                return true;
            }
            var closest = FindClosest(ctrl);
            AutoAdjust(ref closest, new AdjustOpt { hovering = true, follow_ctrl = ctrl });
            CustomHintAndInputPoint(ctrl, closest, "add text" + closest.GetText(" on "));
            OverlayPointer(closest.GetPoint(), GetRot(ctrl));
            if (!PressDown(ctrl))
                return false;
            // A null 'moving' marks this drag as adding a new note, which HandleDrag and
            // HandleAccept both test.
            moving = null;
            new_position = closest.GetPoint();
            pressed_ctrl = ctrl;
            return true;
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            if (moving != null)
            {
                new_position = GetPos(follow_ctrl) + grab_offset;
                TextNotes.Highlight(moving, true);
                CustomHint(follow_ctrl, "move text");
            }
            else
            {
                var closest = FindClosest(follow_ctrl);
                AutoAdjust(ref closest, new AdjustOpt { follow_ctrl = follow_ctrl });
                new_position = closest.GetPoint();
                CustomHintAndInputPoint(follow_ctrl, closest, "add text" + closest.GetText(" on "));
            }
            OverlayPointer(new_position, GetRot(follow_ctrl));
        }

        /// <summary>
        /// The drag ends as soon as the trigger is released, which leads to accept or cancel.
        /// </summary>
        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }

        protected override void HandleAccept()
        {
            // Id 0 asks for a new note with the placeholder text; for a move the text is null, so
            // the note keeps its text.
            var op = new KMoveText
            {
                id = moving == null ? 0 : moving.entity_id,
                v1 = KApplyGeometry.Vec3a(new_position),
                text = moving == null ? "enter text..." : null,
            };
            ExecuteOp.ExecuteOperations(new List<object> { op, moving == null ? apply_add_text : apply_move_text });

            // the sound recording of the text (AudioDlgPlayer): on the text touched, or on the new one when it shows
            TextNotes.text_notes_updated -= AddedTextShown;
            if (moving != null)
                OpenAudioDialog(moving);
            else
            {
                added_position = new_position;
                TextNotes.text_notes_updated += AddedTextShown;
            }
            moving = null;
        }

        void AddedTextShown()
        {
            // added_position is in model coordinates, so it is turned into world space for the
            // physics pick. While no note is found there, the handler stays subscribed and retries
            // on the next update.
            var dpy = PickTextEntity(model.transform.TransformPoint((Vector3)added_position), out _);
            if (dpy == null)
                return;
            TextNotes.text_notes_updated -= AddedTextShown;
            OpenAudioDialog(dpy);
        }

        void OpenAudioDialog(TextNoteDisplay dpy)
        {
            // The dialog is opened for the controller that made the press.
            var dlg = Dialog.PopupDialogsContainer.OpenDialog<Dialog.AudioDlgPlayer>(pressed_ctrl);
            dlg.dpy = dpy;
        }

        protected override void HandleCancel()
        {
            // A cancel only forgets the grabbed note; nothing was sent yet.
            moving = null;
        }
    }
}

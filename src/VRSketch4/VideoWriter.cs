using System;
using System.IO;
using BaroqueUI;
using UnityEngine;

namespace VRSketch4
{
    /* Records a .vrvideo file that VideoReader replays: after the header, frames of (tag, size, data):
     * TAG_DISP at the position updates, 20 a second at most (the head, controllers and tool overlays, as SerializeVRTools
     * writes them, starting with the time), TAG_CTRL when the controller buttons change (one int of
     * CtrlButtons per controller), TAG_MVMD when the model moves (position, euler angles, scale).
     * The recording starts paused; the time spent paused is left out of the file.
     */
    public class VideoWriter : VideoReaderWriter
    {
        BinaryWriter writer;
        SerializeVRTools serialize_vr_tools;
        SerializeVRTools.PastOverlaysW past_overlays;
        int[] last_buttons;
        float[] last_mmd;
        bool paused;
        float pause_start, paused_total, next_frame_time;

        public bool Paused
        {
            get => paused;
            set
            {
                // Repeated sets are ignored, so pause_start is not overwritten and no pause is
                // counted twice.
                if (value == paused)
                    return;
                paused = value;
                if (paused)
                    pause_start = Time.time;
                else
                    paused_total += Time.time - pause_start;
            }
        }

        public override void Open(string filename)
        {
            // FileMode.Create overwrites an existing file.
            writer = new BinaryWriter(new FileStream(filename, FileMode.Create));
            writer.Write(HEADER);
            serialize_vr_tools = new SerializeVRTools();
            past_overlays = new SerializeVRTools.PastOverlaysW();
            last_buttons = null;
            last_mmd = null;
            paused_total = 0;
            // paused is set false first so that the setter runs and records pause_start. The
            // recording therefore starts paused.
            paused = false;
            Paused = true;
        }

        public override void Close()
        {
            writer?.Close();
            writer = null;
            serialize_vr_tools?.ShutDown();
        }

        public override string GetOpenFileName()
        {
            return MessageBox.GetOpenFileName("Record video...", "VR Video files", "vrvideo", true);
        }

        void WriteFrame(int tag, byte[] data)
        {
            writer.Write(tag);
            writer.Write(data.Length);
            writer.Write(data);
        }

        static byte[] Bytes<T>(T[] values) where T : struct
        {
            var data = new byte[Buffer.ByteLength(values)];
            Buffer.BlockCopy(values, 0, data, 0, data.Length);
            return data;
        }

        public override void DoPositionUpdate()
        {
            if (writer == null || Paused || Time.time < next_frame_time)
                return;
            // This limits display frames to one per NETWORK_UPDATE_TIME.
            next_frame_time = Time.time + SerializeVRTools.NETWORK_UPDATE_TIME;
            byte[] frame = serialize_vr_tools.GetPositionUpdate(past_overlays);
            // The reader takes each frame's time from these 4 bytes. For example, Time.time 50
            // after 8 s paused writes 42.
            Buffer.BlockCopy(new[] { Time.time - paused_total }, 0, frame, 0, 4);   // the time, pauses left out
            WriteFrame(TAG_DISP, frame);
        }

        public override void DoFixedUpdate()
        {
            if (writer == null || Paused)
                return;

            var controllers = Baroque.GetControllers();
            // Only the first two controllers are recorded; a missing one stays 0. Menu is never
            // set here.
            var buttons = new int[2];
            for (int i = 0; i < controllers.Length && i < 2; i++)
            {
                var ctrl = controllers[i];
                buttons[i] = (ctrl.triggerPressed ? (int)CtrlButtons.Trigger : 0) |
                             (ctrl.touchpadPressed ? (int)CtrlButtons.Touchpad : 0) |
                             (ctrl.gripPressed ? (int)CtrlButtons.Grip : 0);
            }
            // A frame is written only on change. The first call always writes one, so replay
            // starts from a known state.
            if (last_buttons == null || buttons[0] != last_buttons[0] || buttons[1] != last_buttons[1])
            {
                last_buttons = buttons;
                WriteFrame(TAG_CTRL, Bytes(buttons));
            }

            Transform model_tr = SceneLoader.Get<Model>().transform;
            Vector3 p = model_tr.localPosition, r = model_tr.localEulerAngles;
            // Seven floats in the order the reader expects (position, euler angles, scale),
            // matching its 7 * 4 minimum. Only the y scale is kept.
            var mmd = new[] { p.x, p.y, p.z, r.x, r.y, r.z, model_tr.localScale.y };
            if (last_mmd == null || !System.Linq.Enumerable.SequenceEqual(mmd, last_mmd))
            {
                last_mmd = mmd;
                WriteFrame(TAG_MVMD, Bytes(mmd));
            }
        }
    }
}

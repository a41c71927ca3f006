/*
 * Reads .vrvideo files made of tagged, length-prefixed frames and replays them at their recorded
 * pace. After an eight-byte header, each frame holds an int tag, an int size and size bytes. DISP
 * frames carry a SetRemotePosition payload whose first float is its timestamp. CTRL and MVMD
 * frames update controller buttons and the model pose as soon as they are read. DoFixedUpdate must
 * be called repeatedly; on its first run after Selection is ready, it aligns file time with
 * Timed.time.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4 {
/* Recording and replaying .vrvideo files for VRSketch.
 */
public abstract class VideoReaderWriter
{
    protected static readonly byte[] HEADER = new byte[] { 86, 82, 45, 49, 46, 48, 118, 0x0A };   // "VR-1.0v" '\xA'
    /// <summary>
    /// Each tag packs four ASCII characters into an int, first character in the low byte, matching
    /// BinaryReader's little-endian ReadInt32.
    /// </summary>
    protected const int TAG_DISP = ('D' | 'I' << 8 | 'S' << 16 | 'P' << 24);     // Overlay position update
    protected const int TAG_CTRL = ('C' | 'T' << 8 | 'R' << 16 | 'L' << 24);     // Controller update
    protected const int TAG_MVMD = ('M' | 'V' << 8 | 'M' << 16 | 'D' << 24);     // Model Move/Scale/Rotate position

    /// <summary>
    /// Bit values, so several buttons can be combined in one int.
    /// </summary>
    public enum CtrlButtons { Trigger = 1, Touchpad = 2, Grip = 4, Menu = 8 };

    public abstract void Open(string filename);
    public abstract void Close();
    public abstract void DoFixedUpdate();
    public abstract string GetOpenFileName();
    public virtual void DoPositionUpdate() {}
}


public class VideoReader : VideoReaderWriter {
    private string filename;
    private BinaryReader reader;
    /// <summary>
    /// Negative infinity means playback has not started yet; afterwards it holds file time minus
    /// local time.
    /// </summary>
    private double time_delta = double.NegativeInfinity;
    private byte[] video_frame;
    private Timed.Time next_time;
    private SerializeVRTools serialize_vr_tools;
    /// <summary>
    /// Two ints, filled by the first eight bytes of each CTRL frame.
    /// </summary>
    public int[] ctrl_buttons;

    public Vector3 current_position { get; private set; }
    public Quaternion current_rotation { get; private set; }
    public float current_scale { get; private set; }

    public override void Open(string filename)
    {
        Transform model_transform = SceneLoader.Get<Model>().transform;
        // The model transform becomes the parent of the replayed ghosts.
        Open(filename, new FileStream(filename, FileMode.Open), model_transform);
    }


    public void Open(string filename, Stream stream, Transform parent)
    {
        this.filename = filename;
        reader = new BinaryReader(stream);
        byte[] header = reader.ReadBytes(HEADER.Length);
        // A file that is too short returns fewer bytes, which also fails this comparison.
        if (!HEADER.SequenceEqual(header)) {
            reader.Close();
            throw new IOException("Not a VRSketch video file: " + filename);
        }
        serialize_vr_tools = new SerializeVRTools(parent);
        ctrl_buttons = null;
        current_scale = 1.0f;
    }

    public override void Close()
    {
        reader.Close();
        if (serialize_vr_tools != null)
            serialize_vr_tools.ShutDown();
    }


    /// <summary>
    /// Seekable streams are checked against the remaining length before ReadBytes allocates a
    /// buffer of that size; other streams rely on the short-read check.
    /// </summary>
    byte[] ReadExactly(int length)
    {
        if (length < 0)
            throw new IOException("Corrupted file: " + filename);
        Stream stream = reader.BaseStream;
        if (stream.CanSeek && length > stream.Length - stream.Position)
            throw new EndOfStreamException("Truncated file: " + filename);
        byte[] result = reader.ReadBytes(length);
        if (result.Length != length)
            throw new EndOfStreamException("Truncated file: " + filename);
        return result;
    }


    int ReadFrameSize(int min_length)
    {
        int size = reader.ReadInt32();
        if (size < min_length)
            throw new IOException("Corrupted file: " + filename);
        return size;
    }


    /// <summary>
    /// Applies every CTRL and MVMD frame it passes and stops at the next DISP frame, returning its
    /// timestamp. End of file between frames gives positive infinity; end of file inside a frame
    /// throws.
    /// </summary>
    double ReadNextVideoFrame()
    {
        if (ctrl_buttons == null)
            ctrl_buttons = new int[2];

        while (true) {
            video_frame = null;
            int tag, size;
            try {
                tag = reader.ReadInt32();
            } catch (EndOfStreamException) {
                return double.PositiveInfinity;
            }
            if (tag == TAG_DISP) {
                size = ReadFrameSize(4);
                video_frame = ReadExactly(size);

                float[] timef = new float[1];
                Buffer.BlockCopy(video_frame, 0, timef, 0, 4);
                return timef[0];
            }
            else if (tag == TAG_CTRL) {
                size = ReadFrameSize(8);
                byte[] data = ReadExactly(size);
                Buffer.BlockCopy(data, 0, ctrl_buttons, 0, 8);
            }
            else if (tag == TAG_MVMD) {
                // Seven floats are used: position xyz, Euler angles xyz, then scale. Any extra
                // floats are ignored.
                size = ReadFrameSize(7 * 4);
                byte[] data = ReadExactly(size);
                float[] mmd = new float[size / 4];
                Buffer.BlockCopy(data, 0, mmd, 0, mmd.Length * 4);
                SetMoveModelData(mmd);
            }
            else {
                size = ReadFrameSize(0);
                ReadExactly(size);
                Debug.Log("Unknown tag in file " + filename);
            }
        }
    }

    public override void DoFixedUpdate()
    {
        if (time_delta == double.NegativeInfinity) {
            if (!Selection.IsReady())
                return;

            next_time = Timed.time;
            // Example: the first frame stamped 12.0 read at local time 100.0 gives a delta of -88,
            // so a frame stamped 12.05 plays at 100.05.
            time_delta = ReadNextVideoFrame() - next_time.seconds;
            if (time_delta == double.PositiveInfinity)      // end of file already
                next_time.seconds = double.PositiveInfinity;
        }

        // At most one DISP frame is applied per call. Because next_time was just set to the
        // current time, the first frame plays on the very call that reads it.
        if (Timed.time >= next_time) {
            current_scale = serialize_vr_tools.SetRemotePosition(video_frame);
            next_time.seconds = ReadNextVideoFrame() - time_delta;
        }
    }

    public bool ReplayFinished() {
        return next_time.seconds == double.PositiveInfinity;
    }


    public override string GetOpenFileName()
    {
        return MessageBox.GetOpenFileName("Play video...", "VR Video files", "vrvideo", false);
    }

    private void SetMoveModelData(float[] mmd) {
        current_position = new Vector3(mmd[0], mmd[1], mmd[2]);
        // Quaternion.Euler takes the angles in degrees.
        current_rotation = Quaternion.Euler(mmd[3], mmd[4], mmd[5]);
        current_scale = mmd[6];
    }
}
}

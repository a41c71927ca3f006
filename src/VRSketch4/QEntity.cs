using System;
using System.Collections.Generic;

namespace VRSketch4
{
    // Reads the binary entity data of "setentities" and "addentities" (the raw bytes after the
    // JSON object, see GenericThreadConnection.cs) one entity at a time.
    //
    // The data is a sequence of little-endian 8-byte doubles; integers are stored as doubles.
    // "addentities" starts with n, then n entity ids (the entities replaced or removed); then
    // (for both) the entities follow each other, each one as:
    //     code, id, entry[0], ..., entry[count - 1]
    // with code = type + flags + count * 2048: the type in bits 0-4 (Keyframe.Type), flags in
    // bits 5-10, the number of entries from bit 11 on.  'id' is SketchUp's entity id, not 0.
    // Points are in SketchUp inches (x, y, z), directions not scaled, transformations are the 16
    // numbers of Transformation#to_a, texture coordinates 12 numbers (see QCommand.cs).
    //
    //   Edge (1)     0-2 start point, 3-5 end point;
    //                flags 256: 6-8 normal at the start, 9-11 normal at the end (smooth edge);
    //                flags 512: then one number, bit 0 = part of a curve;
    //                flags 32 hidden, 64 used by a face (drawn with it), 128 soft.
    //   Face (2)     0-2 normal, 3 front material, 4 back material (index in the "materials"
    //                list, -1 = default material); flags 32: 12 texture numbers of the front,
    //                flags 64: 12 texture numbers of the back; then the loops, the outer one
    //                first, each as n, then n edge ids going round: +id starts at the edge's start
    //                point, -id at its end point.  The edges are given in the same data.
    //   Instance (3) 0 component definition id, 1 material, 2-17 transformation;
    //                flags 64 (animated): 18 variable (GroupDefinition.Animation.EVariable),
    //                  19 current, 20 minimum, 21 maximum (inches or degrees), optionally
    //                  22 speed, 23 ease in, 24 ease out, optionally 25 n, 26.. n sequence values;
    //                flags 128: then the layer index (after 17, or after the sequence);
    //                flags 32 component instance (not a group), 256 locked.
    //   Image (4)    0 material (its texture is the image), 1-16 transformation; flags 128:
    //                17 layer index.
    //   Text (5)     0-2 the point it refers to, 3-5 where the text is, 6 n, 7.. n unicode code
    //                points;
    //                flags 32 leader shown, 64 arrow tip, 128 dot tip, 256 has a sound note.
    //   Diddle (31)  0 x, 1 z: turns the instance 'id' to face the viewer (made by the app).
    public class QEntity
    {
        public static class Keyframe
        {
            public enum Type { Edge = 1, Face = 2, Instance = 3, Image = 4, Text = 5, Diddle = 31 }
        }

        const int FACE_FRONT_UVS = 32, FACE_BACK_UVS = 64, UV_COUNT = 12;

        public int id;
        public int flags;
        public int num_entries;
        Keyframe.Type type;
        int start;           // byte offset of entry 0
        int first_loop;      // index of the first loop of a face

        // decodes the entity at 'read_pos' (bytes) and moves 'read_pos' past it
        public Keyframe.Type ParseNext(byte[] rawdata, ref int read_pos)
        {
            if (read_pos + 16 > rawdata.Length)
                throw new KeyNotFoundException("truncated entity data");
            long code = (long)BitConverter.ToDouble(rawdata, read_pos);
            id = (int)BitConverter.ToDouble(rawdata, read_pos + 8);
            type = (Keyframe.Type)(code & 31);
            flags = (int)(code & 0x7E0);
            start = read_pos + 16;
            num_entries = (int)Math.Min(code >> 11, (rawdata.Length - start) / 8);
            read_pos = start + 8 * num_entries;
            first_loop = 5;
            if (type == Keyframe.Type.Face)
            {
                if ((flags & FACE_FRONT_UVS) != 0) first_loop += UV_COUNT;
                if ((flags & FACE_BACK_UVS) != 0) first_loop += UV_COUNT;
            }
            return type;
        }

        public double ExtractDouble(byte[] rawdata, int index)
        {
            if (index < 0 || index >= num_entries)
                throw new KeyNotFoundException("entity " + id + " has no entry " + index);
            return BitConverter.ToDouble(rawdata, start + 8 * index);
        }

        public int ExtractInt(byte[] rawdata, int index) => (int)ExtractDouble(rawdata, index);

        // a point: inches to meters, Z up to Y up
        public Vector3d ExtractVector(byte[] rawdata, int index) => ExtractVector_NoScale(rawdata, index) * QCommand.INCH;

        // a direction: Z up to Y up
        public Vector3d ExtractVector_NoScale(byte[] rawdata, int index)
        {
            return new Vector3d(ExtractDouble(rawdata, index), ExtractDouble(rawdata, index + 2),
                                ExtractDouble(rawdata, index + 1));
        }

        // SketchUp's 16 numbers, for QCommand.Matrix()
        public double[] ExtractTransform(byte[] rawdata, int index) => ExtractDoubles(rawdata, index, 16);

        // the 12 texture numbers at 'pos' if 'flag' is set (then 'pos' moves past them), else null
        public double[] ExtractUVs(byte[] rawdata, ref int pos, int flag)
        {
            if ((flags & flag) == 0)
                return null;
            var result = ExtractDoubles(rawdata, pos, UV_COUNT);
            pos += UV_COUNT;
            return result;
        }

        public int GetFirstLoopPosition() => first_loop;

        // the edge ids of the loop at 'pos'; 'pos' moves to the next loop, or -1 after the last
        public int[] FaceNextLoop(byte[] rawdata, ref int pos)
        {
            int n = ExtractInt(rawdata, pos);
            if (n < 0 || pos + 1 + n > num_entries)
                throw new KeyNotFoundException("bogus loop in face " + id);
            var edges = new int[n];
            for (int i = 0; i < n; i++)
                edges[i] = ExtractInt(rawdata, pos + 1 + i);
            pos += 1 + n;
            if (pos >= num_entries)
                pos = -1;
            return edges;
        }

        double[] ExtractDoubles(byte[] rawdata, int index, int count)
        {
            var result = new double[count];
            for (int i = 0; i < count; i++)
                result[i] = ExtractDouble(rawdata, index + i);
            return result;
        }
    }
}

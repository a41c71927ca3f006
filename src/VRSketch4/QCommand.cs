using System;
using UnityEngine;

namespace VRSketch4
{
    // The messages that SketchUp sends (framing in GenericThreadConnection.cs).  Each is one JSON
    // object read into a QCommand; the fields that a message does not give keep their defaults.
    //
    // SketchUp's conventions, which the static helpers below turn into the app's:
    //   points and vectors: [x, y, z] in inches, Z up, right-handed.  The model space of the app is
    //     in meters, Y up: (x, y, z) in SketchUp is (x, z, y) * 0.0254 here (and, not scaled, for
    //     directions and normals).
    //   transformations: the 16 numbers of SketchUp's Transformation#to_a, column after column
    //     (x axis, 0, y axis, 0, z axis, 0, translation in inches, w).
    //   colors: an integer 0xBBGGRR (red in the low byte).
    //   texture coordinates of a face side: 12 numbers (u, v, q) of c0, cx, cy, cz, so that the
    //     UVQ of the point (x, y, z) is c0 + x*cx + y*cy + z*cz; u and v count texture tiles,
    //     as SketchUp's UVHelper gives them.  c0 = (+inf, +inf, +inf) asks for the default
    //     texture position (computed by the app).
    [Serializable]
    public class QCommand : IBoundedSizeQueueMeasurable
    {
        public const double INCH = 0.0254;

        public string cmd;
        public int id;
        public string name;
        public string[] names;
        public double[] v;
        public double[] transform;
        public int[] id_list;
        public string[] history;
        public int undone_ops;
        public QDynComp[] dyncomp;
        public QNoteLine[] notes;
        public int rawlength;            // number of raw bytes that follow the JSON object
        [NonSerialized] public byte[] _rawdata = Array.Empty<byte>();

        public long SizeEstimate => 64 + (_rawdata?.Length ?? 0);

        public static Vector3d Vec3d(double[] a)
        {
            return new Vector3d(a[0], a[2], a[1]) * INCH;
        }

        // groups of 3 numbers; null stays null
        public static Vector3d[] Vec3dList(double[] a)
        {
            if (a == null)
                return null;
            var result = new Vector3d[a.Length / 3];
            for (int i = 0; i < result.Length; i++)
                result[i] = new Vector3d(a[3 * i], a[3 * i + 2], a[3 * i + 1]) * INCH;
            return result;
        }

        // row/column i of the app is row/column AXIS[i] of SketchUp
        internal static readonly int[] AXIS = { 0, 2, 1, 3 };

        internal static double UnitScale(int i) => i < 3 ? INCH : 1;

        // identity when missing
        public static Matrix4x4d Matrix(double[] a)
        {
            var m = Matrix4x4d.identity;
            if (a == null || a.Length < 16)
                return m;
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    m[row, col] = a[AXIS[col] * 4 + AXIS[row]] * UnitScale(row) / UnitScale(col);
            return m;
        }

        public static Color ColRGB(uint c)
        {
            return new Color((c & 0xFF) / 255f, ((c >> 8) & 0xFF) / 255f, ((c >> 16) & 0xFF) / 255f);
        }

        // uv[0] is the constant (u, v, q), uv[1..3] the factors of the app's x, y, z in meters,
        // with u and v in inches of texture: the texture tiles are scaled by the material's
        // texture size when it is known.  No numbers, no uv.
        public static void UVList(double[] uvs, out Vector3[] uv, SourceMaterial material)
        {
            uv = null;
            if (uvs == null || uvs.Length < 12)
                return;
            double su = 1, sv = 1;
            if (material != null && material.width_meters > 0 && material.height_meters > 0)
            {
                su = material.width_meters / INCH;
                sv = material.height_meters / INCH;
            }
            uv = new Vector3[4];
            for (int k = 0; k < 4; k++)
            {
                int src = 3 * (k == 0 ? 0 : 1 + AXIS[k - 1]);
                double per_meter = k == 0 ? 1 : 1 / INCH;
                uv[k] = new Vector3((float)(uvs[src] * su * per_meter),
                                    (float)(uvs[src + 1] * sv * per_meter),
                                    (float)(uvs[src + 2] * per_meter));
            }
        }
    }

    // dynamic component attributes of the instance 'id': name, value, name, value...
    [Serializable]
    public class QDynComp
    {
        public int id;
        public string[] attrs;
    }

    // a note line drawn in VR, as SketchUp keeps it
    [Serializable]
    public class QNoteLine
    {
        public int key;
        public uint color;
        public string newlayer;
        public Vector3[] pts;
    }

    // a note segment relayed by the cloud: f = p1.x, p1.z, p1.y, p2.x, p2.z, p2.y (meters)
    [Serializable]
    public class SCommand
    {
        public string cmd;
        public uint col;
        public float[] f;
    }
}

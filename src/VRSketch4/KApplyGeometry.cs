using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    // Ends a list of edit operations sent to SketchUp: SketchUp performs them as one undoable
    // operation called 'name', then selects again what was selected before (unless keep_selected).
    // The static helpers turn the app's values into SketchUp's conventions (see QCommand.cs).
    [Serializable]
    public class KApplyGeometry
    {
        public string cmd = "edit_apply";
        public string name;
        public bool keep_selected;
        [NonSerialized] public GameObject tool_prefab;     // the icon of the tool that made it

        KApplyGeometry keep_selected_variant;

        public static KApplyGeometry Prebuild(string name, GameObject toolPrefab)
        {
            return new KApplyGeometry { name = name, tool_prefab = toolPrefab };
        }

        public KApplyGeometry KeepSelected
        {
            get
            {
                if (keep_selected_variant == null)
                    keep_selected_variant = new KApplyGeometry { name = name, keep_selected = true, tool_prefab = tool_prefab };
                return keep_selected_variant;
            }
        }

        // meters to inches
        public static double Scale(double distance) => distance / QCommand.INCH;

        // a point of the model: [x, y, z] in SketchUp inches
        public static double[] Vec3a(Vector3d v)
        {
            return new double[] { v.x / QCommand.INCH, v.z / QCommand.INCH, v.y / QCommand.INCH };
        }

        public static double[] Vec3a(IList<Vector3d> points)
        {
            var result = new double[points.Count * 3];
            for (int i = 0; i < points.Count; i++)
                Array.Copy(Vec3a(points[i]), 0, result, 3 * i, 3);
            return result;
        }

        // a transformation of the model: SketchUp's 16 numbers (the inverse of QCommand.Matrix)
        public static float[] Matrix16a(Matrix4x4 m)
        {
            var result = new float[16];
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    result[col * 4 + row] = (float)(m[QCommand.AXIS[row], QCommand.AXIS[col]]
                                                    * QCommand.UnitScale(col) / QCommand.UnitScale(row));
            return result;
        }

        public static uint ColRGB(Color c)
        {
            return ColByte(c.r) | (ColByte(c.g) << 8) | (ColByte(c.b) << 16);
        }

        static uint ColByte(float f) => (uint)Mathf.Clamp(Mathf.RoundToInt(f * 255), 0, 255);
    }

    // the first message on a new connection
    [Serializable]
    public class KMyWindow
    {
        public string cmd = "my_window";
        public long hwnd;                  // the app's window handle, 0 if none
        public int vrsketch_version;       // NetworkConn.RB_VERSION_ID
    }

    // where the user is, 10 times a second: 'm' is a list of a tag followed by a transformation
    // (16 numbers): 0 the head, 1 the head flattened, 2 the teleport destination, 3 a controller,
    // 4 a Touch controller; 'v' a point on the ground near the head (inches), or missing
    [Serializable]
    public class KPositionMsg
    {
        public string cmd = "position";
        public float[] m;
        public double[] v;
    }

    // asks SketchUp to send the component definition 'id' again
    [Serializable]
    public class KRefreshCDef
    {
        public string cmd = "refresh_cdef";
        public int id;
    }

    // a warning for SketchUp to show
    [Serializable]
    public class KWarning
    {
        public string cmd = "warning";
        public string html_text;
    }
}

/*
 * Flattens overlay state into a list of floats and reads it back in the same order. Serialization
 * is a struct over a caller-owned list, so every copy of it appends to that one list;
 * Deserialization is a class holding a read position, so every holder advances it. Vectors,
 * quaternions and colours take three or four floats each, small integers one float each, and a
 * material takes four floats from which NextPlainOrSilhouetteMat rebuilds a cached material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    // Overlay state as a stream of floats (SerializeVRTools: networking and .vrvideo files).
    // A material is written as a Color32 in 4 floats, in the same code as MultiPlayer's
    // binary stream: (255, 255, 255, 0) = no material, alpha 1 = silhouette of that colour,
    // otherwise the colour of a plain material.
    public struct Serialization : ISerialization
    {
        readonly List<float> data;

        /// <summary>
        /// The list is not copied: everything added goes into the caller's list.
        /// </summary>
        public Serialization(List<float> data)
        {
            this.data = data;
        }

        public void Add(float x) => data.Add(x);

        public void Add(Vector3 v)
        {
            data.Add(v.x);
            data.Add(v.y);
            data.Add(v.z);
        }

        public void Add(Quaternion q)
        {
            data.Add(q.x);
            data.Add(q.y);
            data.Add(q.z);
            data.Add(q.w);
        }

        public void Add(Color col)
        {
            data.Add(col.r);
            data.Add(col.g);
            data.Add(col.b);
            data.Add(col.a);
        }

        /// <summary>
        /// Writes the bytes as values 0 to 255, unlike Add(Color), which writes components from 0
        /// to 1.
        /// </summary>
        void Add(Color32 c)
        {
            data.Add(c.r);
            data.Add(c.g);
            data.Add(c.b);
            data.Add(c.a);
        }

        public void AddPlainOrSilhouetteMat(Material mat)
        {
            Color32 c;
            if (mat == null)
            {
                c = new Color32(255, 255, 255, 0);
            }
            else if (mat.HasProperty(Deserialization.OUTLINE_COLOR))
            {
                c = mat.GetColor(Deserialization.OUTLINE_COLOR);
                // Alpha 1 marks a silhouette; the reader turns it back into a fully opaque outline
                // colour.
                c.a = 1;
            }
            else
            {
                c = mat.HasProperty("_Color") ? mat.color : Color.gray;
                // A plain colour whose byte alpha is 0 or 1 would read back as no material or as a
                // silhouette, so it is written as all zeros instead, which reads back as a plain
                // material.
                if (c.a <= 1)
                    c = new Color32(0, 0, 0, 0);
            }
            Add(c);
        }

        /// <summary>
        /// Small integers are stored as floats and come back exactly through the matching Next
        /// method.
        /// </summary>
        public void AddUShort(ushort x) => data.Add(x);
        public void AddSByte(sbyte x) => data.Add(x);
    }

    // Reads back a Serialization.  A class, so that the position advances also when it is
    // passed around as an IDeserialization.
    public class Deserialization : IDeserialization
    {
        internal const string OUTLINE_COLOR = "g_vOutlineColor";

        readonly float[] data;
        int position;

        public Deserialization(float[] data)
        {
            this.data = data;
        }

        /// <summary>
        /// Lets a reader stop at the end instead of running into the exception in NextFloat.
        /// </summary>
        public bool HasMoreData() => position < data.Length;

        public float NextFloat()
        {
            if (position >= data.Length)
                throw new System.IndexOutOfRangeException("reading past the end of the serialized data");
            return data[position++];
        }

        /// <summary>
        /// The cast truncates toward zero, so only values written as whole numbers read back
        /// exactly.
        /// </summary>
        public int NextInt() => (int)NextFloat();
        public ushort NextUShort() => (ushort)NextFloat();
        public sbyte NextSByte() => (sbyte)NextFloat();

        public Vector3 NextVector3()
        {
            float x = NextFloat(), y = NextFloat(), z = NextFloat();
            return new Vector3(x, y, z);
        }

        public Quaternion NextQuaternion()
        {
            float x = NextFloat(), y = NextFloat(), z = NextFloat(), w = NextFloat();
            return new Quaternion(x, y, z, w);
        }

        public Color NextColor()
        {
            float r = NextFloat(), g = NextFloat(), b = NextFloat(), a = NextFloat();
            return new Color(r, g, b, a);
        }

        // one material per colour and kind, made on first use
        static readonly Dictionary<(uint, bool), Material> materials = new Dictionary<(uint, bool), Material>();

        public Material NextPlainOrSilhouetteMat()
        {
            // The four floats are the 0 to 255 values written by Serialization; the bytes are read
            // in the same order, red first.
            byte r = (byte)NextFloat(), g = (byte)NextFloat(), b = (byte)NextFloat(), a = (byte)NextFloat();
            // (255, 255, 255, 0) is the no-material code.
            if (a == 0 && r == 255)
                return null;
            bool silhouette = a == 1;
            // Worked example: (255, 0, 0, 1) packs to 0xFF000001 with silhouette true; alpha is
            // part of the key, so the same colour with another alpha gets another material.
            uint key = (uint)(r << 24 | g << 16 | b << 8 | a);
            // The static cache is shared by every Deserialization, so lookups and inserts happen
            // under this lock.
            lock (materials)
            {
                if (!materials.TryGetValue((key, silhouette), out Material mat))
                {
                    // A silhouette is made fully opaque, since its alpha of 1 only marked the
                    // kind.
                    var col = new Color32(r, g, b, silhouette ? (byte)255 : a);
                    mat = new Material(Shader.Find(silhouette ? "VRSketch/Silhouette" : "Unlit/Color"));
                    if (silhouette)
                        mat.SetColor(OUTLINE_COLOR, col);
                    else
                        mat.color = col;
                    materials[(key, silhouette)] = mat;
                }
                return mat;
            }
        }
    }
}

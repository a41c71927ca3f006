/*
 * Pairs a writer interface with a reader interface covering floats, vectors, quaternions, colors,
 * materials, unsigned shorts and signed bytes; only the reader also declares an int method.
 */
using UnityEngine;

namespace VRSketch4 {
  public interface ISerialization {
    void Add(float x);
    void Add(Vector3 v);
    void Add(Quaternion q);
    void Add(Color col);
    void AddPlainOrSilhouetteMat(Material mat);
    void AddUShort(ushort x);
    void AddSByte(sbyte x);
  }

  public interface IDeserialization {
    float NextFloat();
    int NextInt();
    ushort NextUShort();
    sbyte NextSByte();
    Vector3 NextVector3();
    Quaternion NextQuaternion();
    Color NextColor();
    Material NextPlainOrSilhouetteMat();
  }

}

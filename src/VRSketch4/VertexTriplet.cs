/*
 * Groups three public Vector3d fields, v1, v2 and v3, in one struct.
 */
using UnityEngine;

namespace VRSketch4 {

  public struct VertexTriplet {
    public Vector3d v1, v2, v3;
  }

}

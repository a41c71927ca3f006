/*
 * Gives the object one quad made of two triangles from the origin to +Z. The mesh is built once
 * and shared by every instance. The UV x of +1 or -1 marks which side of the axis each vertex lies
 * on.
 */
using UnityEngine;

namespace VRSketch4 {

	public class ReferentialAxis : MonoBehaviour {
		static Mesh axis_mesh;

		void Start() {
			if (axis_mesh == null) {
				/* small mesh centered on origin, along the Z axis */
				axis_mesh = new Mesh{
					vertices = new Vector3[] {
						Vector3.zero, Vector3.zero, Vector3.forward, Vector3.forward
					},
					uv = new Vector2[] {
						new Vector2(1, 0), new Vector2(-1, 0), new Vector2(1, 0), new Vector2(-1, 0)
					},
					triangles = new int[] {
						0, 1, 3, 0, 3, 2
					}
				};
			}

			GetComponent<MeshFilter>().sharedMesh = axis_mesh;
		}
	}
}

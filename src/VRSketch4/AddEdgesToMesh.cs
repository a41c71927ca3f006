/*
 * Adds a second submesh of lines to this object's mesh, holding only its border edges: directed
 * triangle edges whose reverse direction occurs in no triangle. Vertices are compared by index, so
 * split vertices with equal positions still count as different. Runs once in Start and then
 * removes its own component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4 {

	public class AddEdgesToMesh: MonoBehaviour {
		void EdgeIndices(int[] triangles, int i, out int j1, out int j2) {
			switch (i % 3) {
			case 0: j1 = i+1; j2 = i+2; break;
			case 1: j1 = i+1; j2 = i-1; break;
			case 2: j1 = i-2; j2 = i-1; break;
			default: throw new Exception();
			}
			j1 = triangles[j1];
			j2 = triangles[j2];
		}

		void Start() {
			Mesh m = GetComponent<MeshFilter>().mesh;
			int[] tris = m.triangles;
			Vector3[] verts = m.vertices;

			var edges = new List<int>();
			var found = new HashSet<long>();

			for (int i = 0; i < tris.Length; i++) {
				EdgeIndices(tris, i, out int j1, out int j2);
				// Packs the directed edge j1→j2 into one long key, with j1 in the high 32 bits.
				// Indices are non-negative, so two different pairs never share a key.
				found.Add(((long)j1 << 32) + j2);
			}
			for (int i = 0; i < tris.Length; i++) {
				EdgeIndices(tris, i, out int j1, out int j2);
				if (!found.Contains(((long)j2 << 32) + j1)) {
					edges.Add(j1);
					edges.Add(j2);
				}
			}

			m.subMeshCount = 2;
			m.SetIndices(edges.ToArray(), MeshTopology.Lines, 1);
			Destroy(this);
		}
	}
}

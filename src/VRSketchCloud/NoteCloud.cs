/*
 * Keeps note strokes as line segments grouped by color. Each color has a NoteEdgeCollection
 * component holding a BVH, created on first use by GetInstancedEdges and stored in the static
 * note_edges map. NoteRecorder adds segments while a controller drags, and NoteEraser removes
 * segments inside a sphere swept along the drag. Both change the local collections first and then
 * send each change as a CNote through NetworkConn, and their Cancel undoes what they did.
 * MessageNote applies incoming note commands. A collection rebuilds its mesh only when
 * recomputeMesh is set, during its per-camera draw callback.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System;
using UnityEngine;

using BaroqueUI;
using VRSketch4;
using AffineSpace = VRSketch4.AffineSpace;
using BVH;

using Color = UnityEngine.Color;


namespace VRSketchCloud
{
	public static class CloudNote
	{
		/// <summary>
		/// Null until first use; keys are exact Color values, so colors differing in any component
		/// get separate collections.
		/// </summary>
		static Dictionary<Color, NoteEdgeCollection> note_edges;
		
		static NoteEdgeCollection GetInstancedEdges(Color col)
		{
			if (note_edges == null)
				note_edges = new Dictionary<Color, NoteEdgeCollection>();
			NoteEdgeCollection ec;
			if (!note_edges.TryGetValue(col, out ec)) {
				GameObject structure = SceneLoader.Get<Model>().
					NewGameObjStructure(col.ToString(), null);
				ec = structure.AddComponent<NoteEdgeCollection>();
				ec.edgeMaterial = SceneLoader.Get<NoteLines>().GetNoteMaterial(col);
				ec.color = col;
				note_edges[col] = ec;
			}
			return ec;
		}
		
		public static void ClearAllNotes()
		{
			if (note_edges == null)
				return;
			foreach (NoteEdgeCollection ec in note_edges.Values)
				ec.ClearAllNotes();
		}
		
		
		public class NoteEdgeCollection : MonoBehaviour
		{
			public Material edgeMaterial;
			public Color color;
			
			public int edgesCount = 0;

			public Mesh edgesMesh = null;
			public bool recomputeMesh = false;

			BVH.BVH bvh_tree = new BVH.BVH();
			
			void Start()
			{
				DrawMeshCamera.AddDrawMeshes(this.DrawEdgeCollection);
			}

			public void ClearAllNotes()
			{
				// Replacing the tree drops all segments; on the next draw the renderer is empty,
				// so the mesh is destroyed and nothing is drawn.
				bvh_tree = new BVH.BVH();
				recomputeMesh = true;
			}
		
			static Vector3 GetOrthogonal(Vector3 dir0)
			{
				if (Mathf.Abs(dir0.y) > Mathf.Abs(dir0.x) + Mathf.Abs(dir0.z))
					return new Vector3(dir0.y, -dir0.x, 0.0f);
				return new Vector3(dir0.z, 0.0f, -dir0.x);
			}

			void DrawEdgeCollection(Camera camera)
			{
				if (recomputeMesh)
				{
					if (edgesMesh == null)
						edgesMesh = new Mesh();
					VRSketch4.NoteLines.BrokenLineRenderer renderer = new VRSketch4.NoteLines.BrokenLineRenderer(edgesMesh);
					Vector3[] single_segment = new Vector3[2];
					// Inner nodes return true so traversal descends into them; each leaf adds its
					// segment and returns false.
					bvh_tree.LocateSelect((node_base) => {
						if (node_base is NoteLines.NodeLinePoint)
						{
							((NoteLines.NodeLinePoint)node_base).
								GetSegment(out single_segment[0], out single_segment[1]);
							renderer.AddBrokenLine(single_segment);
							return false;
						}
						return true;
					});

					if (renderer.IsEmpty)
					{
						Destroy(edgesMesh);
						edgesMesh = null;
					}
					else
						renderer.MakeMesh(true);
				}

				if (edgesMesh != null)
				{
					Model model = SceneLoader.Get<Model> ();
					// The mesh holds model-space points, so it is drawn with the Model's
					// local-to-world matrix.
					Graphics.DrawMesh (edgesMesh, model.transform.localToWorldMatrix, edgeMaterial, 0, camera, 0, null, false, false, false);
				}
			}

			public void AddEdge(Vector3 p1, Vector3 p2)
			{
				NoteLines.NodeLinePoint node_point = new NoteLines.NodeLinePoint();
				// Together with the bbox, these flags fully determine both endpoints in order. For
				// example, p1=(1,0,5) and p2=(3,2,4) give flags false,false,true, with bbox min
				// (1,0,4) and max (3,2,5).
				node_point.pt1_x_max = p1.x > p2.x;
				node_point.pt1_y_max = p1.y > p2.y;
				node_point.pt1_z_max = p1.z > p2.z;
				node_point.bbox = new BBox(
					new Vector3(node_point.pt1_x_max ? p2.x : p1.x, node_point.pt1_y_max ? p2.y : p1.y, node_point.pt1_z_max ? p2.z : p1.z),
					new Vector3(node_point.pt1_x_max ? p1.x : p2.x, node_point.pt1_y_max ? p1.y : p2.y, node_point.pt1_z_max ? p1.z : p2.z));
				
				this.bvh_tree.AddObject(node_point);
				this.recomputeMesh = true;
			}

			public void RemoveEdge(Vector3 pp1, Vector3 pp2)
			{
				// Traversal only descends into nodes whose box contains the segment's box. A leaf
				// matches only when its endpoints equal pp1 and pp2 in that order, so an edge
				// given reversed is not removed.
				Vector3 p1 = Vector3.Min(pp1, pp2);
				Vector3 p2 = Vector3.Max(pp1, pp2);
				BVH.BBox look_bbox = new BVH.BBox(p1, p2);
				NoteLines.NodeLinePoint found_node_edge = null;
				this.bvh_tree.LocateSelect((node_base) => {
					if (node_base is NoteLines.NodeLinePoint)
					{
						Vector3 a, b;
						((NoteLines.NodeLinePoint)node_base).GetSegment(out a, out b);
						if (a == pp1 && b == pp2)
							found_node_edge = (NoteLines.NodeLinePoint)node_base;
						return false;
					}
					return node_base.bbox.Contains(look_bbox);
				});

				if(found_node_edge != null)
				{
					this.bvh_tree.RemoveObject(found_node_edge);
					this.recomputeMesh = true;
				}
			}
		
		
			static float _Distance2(BVHNodeBase node_base, Vector3 f_position)
			{
				// distance to the bounding box
				Vector3 p0 = Vector3.Min(node_base.bbox.max, Vector3.Max(node_base.bbox.min, f_position));
				float f0 = (p0 - f_position).sqrMagnitude;
				if (node_base is NoteLines.NodeLinePoint)
				{
					Vector3 p1, p2;
					((NoteLines.NodeLinePoint)node_base).GetSegment(out p1, out p2);
					float f = Vector3.ProjectOnPlane(f_position - p1, p2 - p1).sqrMagnitude;
					f0 = Mathf.Max(f0, f);
				}
				return f0;
			}
			
			public Edge[] RemoveEdges(Vector3 position, double distance_max)
			{
				float distance_max_2 = (float)(distance_max * distance_max);
				List<NoteLines.NodeLinePoint> removes = null;
				this.bvh_tree.LocateSelect((node_base) => {
						float d0 = _Distance2(node_base, position);
						// Subtrees whose bound is already beyond the radius are pruned; matches
						// are only collected here and removed after traversal, so the tree is
						// never changed mid-walk.
						if (d0 >= distance_max_2)
							return false;
						if (!(node_base is NoteLines.NodeLinePoint))
							return true;
						if (removes == null)
							removes = new List<NoteLines.NodeLinePoint>();
						removes.Add((NoteLines.NodeLinePoint)node_base);
						return false;
					});
				// Returns null, not an empty array, when nothing is in range; NoteEraser.Drag
				// checks for that.
				if (removes == null)
					return null;

				Edge[] ret = new Edge[removes.Count];
				int i_ret = 0;
				recomputeMesh = true;
				foreach (NoteLines.NodeLinePoint nlp in removes)
				{
					// ret[i_ret] is an array element, so the out arguments write straight into the
					// struct's fields.
					nlp.GetSegment(out ret[i_ret].p1, out ret[i_ret].p2);
					i_ret++;
					this.bvh_tree.RemoveObject(nlp);
				}
				return ret;
			}
		}
		
		
		
		public class NoteRecorder : T_Note.INoteRecorder
		{
			const float RECORD_FREQUENCY_HZ = 50;
			/// <summary>
			/// A model-space step times the model's Y scale must reach this world distance before a
			/// point is recorded.
			/// </summary>
			const float RECORD_INTERVAL_DISTANCE = 0.0005f;
			
			NoteEdgeCollection edge_coll;
			List<Vector3> recorded_points;
			Timed.Time next_update;
			AffineSpace.AffineSubspace constraint;
			
			public void StartRecording(T_Note t_note, Vector3 start_pt, Color color, AffineSpace.AffineSubspace subspace, bool draw_straight_lines)
			{
				edge_coll = GetInstancedEdges(color);
				recorded_points = new List<Vector3> { start_pt };
				next_update = Timed.time + 1f / RECORD_FREQUENCY_HZ;
				constraint = subspace;
			}
			
			public void Cancel()
			{
				List<object> ops = new List<object>();
				// Walks the stroke backwards, removing each recorded segment and sending a
				// matching note_del.
				for (int i = recorded_points.Count - 2; i >= 0; i--)
				{
					Vector3 tp = recorded_points[i];
					Vector3 ptp = recorded_points[i + 1];
					edge_coll.RemoveEdge(tp, ptp);
					ops.Add(new CNote(edge_coll.color, tp, ptp, true));
				}
				CloudNote.Execute(ops);
			}

			public void Drag(Controller follow_ctrl)
			{
				if (Timed.time <= next_update)
					return;
				Vector3d curr_pos = ToolBase.GetPos(follow_ctrl);
				curr_pos = constraint.ProjectPointInside(curr_pos);

				Vector3 tp = recorded_points[recorded_points.Count - 1];
				Vector3 ptp = (Vector3)curr_pos;
				
				Transform model_trans = SceneLoader.Get<Model>().transform;
				// For example, with model scale 0.1 a local step of 0.004 is 0.0004 in world
				// units, below 0.0005, so it is skipped; next_update is not advanced, so the next
				// frame tries again.
				if (Vector3.Distance(tp, ptp) * model_trans.lossyScale.y < RECORD_INTERVAL_DISTANCE)
					return;
					
				recorded_points.Add(ptp);
				edge_coll.AddEdge(tp, ptp);
				CloudNote.Execute(new CNote(edge_coll.color, tp, ptp));
				next_update = Timed.time + 1f / RECORD_FREQUENCY_HZ;
			}
			public void Accept()
			{
			}
		}
		
		
		public class NoteEraser : T_Note.INoteRecorder
		{
			/// <summary>
			/// Collects every edge removed during this gesture, per collection, so Cancel can add
			/// them back.
			/// </summary>
			Dictionary<NoteEdgeCollection, List<Edge>> old_edges_by_color;
			const float TIME_PAST = 0.5f;
			Queue<Vector3dTime> queue_ctrl_position;
			
			struct Vector3dTime
			{
				internal Vector3d v;
                internal Timed.Time t;
			}
			

			public void StartRecording(T_Note t_note, Vector3 start_pt, Color color, AffineSpace.AffineSubspace subspace, bool draw_straight_lines)
			{
				old_edges_by_color = new Dictionary<NoteEdgeCollection, List<Edge>>();
				queue_ctrl_position = new Queue<Vector3dTime>();
			}
			
			public void Cancel()
			{
				List<object> ops = new List<object>();
				foreach (var col_pair in old_edges_by_color)
				{
					foreach (Edge ee in col_pair.Value)
					{
						col_pair.Key.AddEdge(ee.p1, ee.p2);
						ops.Add(new CNote(col_pair.Key.color, ee.p1, ee.p2));
					}
				}
				CloudNote.Execute(ops);
			}
			
			public void Drag(Controller follow_ctrl)
			{
				Vector3d curr_pos = ToolBase.GetPos(follow_ctrl);
				queue_ctrl_position.Enqueue(new Vector3dTime { v = curr_pos, t = Timed.time });
				
				Timed.Time time_cutoff = Timed.time - TIME_PAST;
				// The entry just enqueued is stamped now, after the cutoff, so the queue never
				// empties and Peek is safe.
				while (queue_ctrl_position.Peek().t < time_cutoff)
					queue_ctrl_position.Dequeue();
				Vector3d old_pos = queue_ctrl_position.Peek().v;
				
				Selection sel = SceneLoader.Get<Selection>();
				
				
				// compute a reasonable radius
				double drag_dist = Vector3d.Distance(old_pos, curr_pos);
				double base_radius = sel.DistanceVertexMin();
				
				Vector3d c;
				double radius;
				if (drag_dist <= base_radius)
				{
					// drag is smaller than the minimum radius.  use the whole drag
					c = curr_pos;
					radius = base_radius;
				}
				else
				{
					// center is to current side of old pos
					c = Vector3d.LerpUnclamped(curr_pos, old_pos, 0.5 * (drag_dist - base_radius) / drag_dist);
					
					radius = (base_radius + drag_dist) * 0.5;
				}
				if (note_edges != null)
				{
					foreach (NoteEdgeCollection ec in note_edges.Values)
					{
						Edge[] removed_edges = ec.RemoveEdges((Vector3)c, radius);
						if (removed_edges != null)
						{
							List<Edge> re_state;
							if (!old_edges_by_color.TryGetValue(ec, out re_state))
								re_state = old_edges_by_color[ec] = new List<Edge>();
							re_state.AddRange(removed_edges);
							List<object> ops = new List<object>();
							foreach (Edge ee in removed_edges)
								ops.Add(new CNote(ec.color, ee.p1, ee.p2, true));
							CloudNote.Execute(ops);
						}
					}
				}
				
				ToolBase.OverlaySphereAtRadius(c, radius);
			}
			
			public void Accept()
			{
			}
		}
		
		
		
		/// <summary>
		/// Wire form of one note operation: the color packed by ColRGB and both endpoints, with cmd
		/// "note" to add or "note_del" to remove.
		/// </summary>
		[Serializable]
		public class CNote
		{
			public uint col;
			public float[] f;
			public string cmd = "note";
			
			public CNote(Color color, Vector3 p1, Vector3 p2, bool delete=false)
			{
				if (delete)
					cmd = "note_del";
				col = KApplyGeometry.ColRGB(color);
				// Each point is written as x, z, y; MessageNote swaps them back when reading.
				f = new float[] { p1.x, p1.z, p1.y, p2.x, p2.z, p2.y };
			}
		}
		
		public struct Edge
		{
			internal Vector3 p1;
			internal Vector3 p2;
		}

		
		public static void MessageNote(SCommand command)
		{
			NoteEdgeCollection sp = GetInstancedEdges(QCommand.ColRGB(command.col));
			// Reads the f values in x, z, y order back into x, y, z, matching how CNote writes
			// them.
			Vector3 p1 = new Vector3(command.f[0], command.f[2], command.f[1]);
			Vector3 p2 = new Vector3(command.f[3], command.f[5], command.f[4]);
			if (command.cmd == "note_del")
				sp.RemoveEdge(p1, p2);
			else
				sp.AddEdge(p1, p2);
		}
		

		static void Execute(CNote note)
		{
			List<object> operations = new List<object>();
			operations.Add(note);
			Execute(operations);
		}
		
		/// <summary>
		/// Local collections have already changed before this; this only forwards the operations to
		/// NetworkConn.
		/// </summary>
		static void Execute(List<object> operations)
		{
			SceneLoader.Get<NetworkConn>().CloudExecuteOperations(operations);
		}
	}
}

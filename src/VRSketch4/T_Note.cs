/*
 * Draws colored note polylines with a controller, optionally snapped to a hovered plane, or erases
 * pieces of existing notes when the chosen color is clear. While hovering, the touchpad angle
 * picks a color from allColors and a colored pointer preview is shown. A trigger press calls
 * StartNote, which creates a recorder for local or remote mode. Drags, accept and cancel are then
 * forwarded to that recorder. On accept, the recorder turns its points or erased segments into
 * KSetNote messages plus a KApplyGeometry entry and passes them to ExecuteNoteOperation, which
 * sends them only when the connection allows edits.
 */
using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using VRSketch4;
using VRSketch4.AffineSpace;
using System;
using VRSketch4.Dialog;
using UnityEngine.Events;

namespace VRSketch4
{
	public class T_Note : ToolBase
	{
		public float recordIntervalDistance = 0.0005f;  //Interval of distance for recording points on note.
		public Color[] allColors;
		public Material baseMat;
		public O_Pointer eraseNotePointer; //Used for the eraser
		public O_Pointer straightLinePointer;

		// ------------------------------
		// toolbox button

		public override void HandleClickToolBoxButton()
		{
			// color_choices stays null until some controller has hovered. For each controller, a
			// pending color choice is rolled back to its saved color, and the touch delay is
			// rearmed by resetting releasing to 0.
			if(this.color_choices != null) {
				foreach(var it in this.color_choices) {
					if(it.change_color) {
						it.color = it.saved_color;
						it.change_color = false;
					}
					it.releasing.seconds = 0;
				}
			}
		}

		/// <summary>
		/// Per-controller state, fetched through ctrl.GetAdditionalData into color_choices.
		/// Color.clear here means eraser mode.
		/// </summary>
		private class ColorChoice
		{
			internal Color color = Color.red;
			internal Color saved_color;
			internal bool change_color;
			/// <summary>
			/// 0 means the touch delay is armed, a future time means it is waiting, and -1 (set on
			/// release) means later touches skip the delay.
			/// </summary>
			internal Timed.Time releasing;
			internal bool touchpad_was_touched;
			internal bool draw_straight_line;
		}

		/// <summary>
		/// Updates cc.color from the touchpad angle, using hysteresis: a choice starts only when
		/// sqrMagnitude is at least 0.4 and ends once it drops below 0.3. If the touchpad is
		/// neither touched now nor last frame, the position is still read.
		/// </summary>
		private void TrackPoint(Controller ctrl, ColorChoice cc)
		{
			Boolean was_touched = ctrl.touchpadTouched || cc.touchpad_was_touched;
			cc.touchpad_was_touched = ctrl.touchpadTouched;
			// When the touch ends, or the controller is a Knuckles, the choice is dropped. On the
			// first touch after a reset, changes wait 0.25 seconds.
			if(was_touched) {
				if(!ctrl.touchpadTouched ||
						ctrl.controllerModel == Controller.Model.Knuckles) {
					cc.change_color = false;
					cc.releasing.seconds = -1;
					return;
				}
				if(cc.releasing.seconds == 0) cc.releasing = Timed.time + 0.25f;
				if(Timed.time < cc.releasing) return;
			}

			Vector2 pos = ctrl.touchpadPosition;
			if(!cc.change_color) {
				if(pos.sqrMagnitude < 0.4f)
					return;
				cc.saved_color = cc.color;
				cc.change_color = true;
			}
			else if(pos.sqrMagnitude < 0.3f) {
				cc.change_color = false;
				return;
			}

			// Atan2 gives a value in [-π, π], so the angle lies in [0.5, 1.5] turns. For example,
			// pos (0,-1) gives 1, which becomes allColors[0]. With 8 colors, pos (1,0) gives 1.25,
			// then RoundToInt(10) % 8 = 2.
			float angle = Mathf.Atan2(pos.x, -pos.y) / (Mathf.PI * 2) + 1;
			int newkey =Mathf.RoundToInt(angle*allColors.Length) %
			                                           allColors.Length;
			// The haptic pulse fires only when the index lands on a different color.
			if(allColors[newkey] != cc.color) {
				cc.color = allColors[newkey];
				ctrl.HapticPulse(500);
			}
		}

		protected override bool HandleHover(Controller ctrl)
		{
			string hint_action = "draw note";

			ColorChoice cc = ctrl.GetAdditionalData(ref color_choices);
			TrackPoint(ctrl, cc);

			AffineSpace.Plane constraint = null;
			// A non-clear color means draw mode: the pointer sits on the closest selection point,
			// and a plane under it becomes the drawing constraint.
			if(cc.color != Color.clear) {
				int subspaces_mask = 195;
				Selection.Select selected = ToolBase.FindClosest(ctrl, subspaces_mask);
				constraint = selected.GetSubspace() as AffineSpace.Plane;
				if(constraint != null) {
					selected.FlashSnatchIcon(false);
					hint_action = "draw note on plane";
				}

				var rp2 = SceneLoader.Get<NetworkConn>();
				O_Pointer prefab;
				// The straight-line pointer is used only when the connection is not remote. This
				// matches the menu, which forces draw_straight_line off in remote mode.
				if(!rp2.IsConnectedRemotely() && cc.draw_straight_line)
					prefab = straightLinePointer;
				else
					prefab = GetComponent<GrayTool>().toolPrefab;
				O_Pointer drawing = OverlayPointer(selected.GetPoint(), GetRot(ctrl), prefab);
				ColorizePointer(cc, drawing.transform);
			}
			else {
				// erase mode
				OverlayPointer(GetPos(ctrl), GetRot(ctrl), eraseNotePointer);
				OverlaySphereAtRadius(GetPos(ctrl), ToolBase.selection.DistanceVertexMin());
				hint_action = "erase notes";
			}

			CustomHint(ctrl, hint_action, false, false, null, "choose color", null);

			// A press starts a recording at the raw controller position, with the plane
			// constraint, or null outside draw mode.
			if(PressDown(ctrl)) {
				StartNote(cc, GetPos(ctrl), constraint);
				return true;
			}
			return false;
		}

		private MaterialCache mcache;
		/// <summary>
		/// The first renderer gets the color scaled by 0.75, and every later renderer gets the full
		/// color. Alpha is scaled too: red (1,0,0,1) becomes (0.75,0,0,0.75). Materials are reused
		/// through the lazily created cache.
		/// </summary>
		private void ColorizePointer(ColorChoice cc, Transform displayed)
		{
			if(mcache == null)
				mcache = new MaterialCache(this.baseMat, null);

			MeshRenderer[] renderers = displayed.GetComponentsInChildren<MeshRenderer>();
			Material matdef = mcache.Get(cc.color * 0.75f);
			foreach(MeshRenderer mr in renderers) {
				mr.sharedMaterial = matdef;
				matdef = mcache.Get(cc.color);
			}
		}

		private ColorChoice[] color_choices;
		private INoteRecorder recorder;

		/// <summary>
		/// Remote mode uses the cloud recorder classes. Local drawing puts NoteRecorder on a new
		/// GameObject so its FixedUpdate runs. A null constraint becomes WholeSpace, so Drag can
		/// always project.
		/// </summary>
		private void StartNote(ColorChoice cc, Vector3d start_pt, AffineSpace.AffineSubspace constraint)
		{
			cc.change_color = false;
			var rp = SceneLoader.Get<NetworkConn>();
			if(rp.IsConnectedRemotely()) {
				if(cc.color != Color.clear)
					recorder = new VRSketchCloud.CloudNote.NoteRecorder();
				else
					recorder = new VRSketchCloud.CloudNote.NoteEraser();
			}
			else {
				if(cc.color != Color.clear)
					recorder = new GameObject("Recorder").AddComponent<NoteRecorder>();
				else
					recorder = new NoteEraser();
			}
			if(constraint == null)
				constraint = WholeSpace.singleton;
			recorder.StartRecording(this, (Vector3)start_pt, cc.color, constraint, cc.draw_straight_line);
		}

		protected override CustomizeController.ETouchpadHighlight
			TouchpadHighlight(Controller ctrl)
		{
			ColorChoice cc = ctrl.GetAdditionalData(ref color_choices);
			Color32 color;
			if(cc.color != Color.clear)
				color = cc.color;
			else
				color = Color.gray;
			// Packs red into bits 0–7, green into bits 8–15, blue into bits 16–23, and sets bit
			// 24. Pure red (255,0,0) becomes 0x010000FF.
			int result = color.r | (color.g << 8) | (color.b << 16) | (1 << 24);
			return (CustomizeController.ETouchpadHighlight)result;
		}

		/// <summary>
		/// Call order: StartRecording first, then any number of Drag calls, then exactly one of
		/// Accept or Cancel.
		/// </summary>
		public interface INoteRecorder
		{
			void StartRecording(T_Note t_note, Vector3 start_pt,
			                    Color color, AffineSubspace subspace,
			                    Boolean draw_straight_lines);
			void Drag(Controller follow_ctrl);
			void Accept();
			void Cancel();
		}

		[System.Serializable]
		public class KSetNote
		{
			public string cmd = "edit_set_note";
			public int key;
			public int erase;
			public uint color;
			public string layer;
			public float[] pts;
			public KSetNote(QNoteLine qnl)
			{
				key = qnl.key;
				color = qnl.color;
				pts = NoteLines.Vec3aFloat(qnl);
				// Fails fast when the converted point array holds fewer than 2 entries.
				if(pts.Length < 2)
					throw new System.Exception(
						"KSetNote: note's pts is too short (hidden note?)");
				layer = qnl.newlayer;
			}
			public KSetNote(int key, int erase, string layer)
			{
				this.key = key;
				this.erase = erase;
				this.layer = layer;
			}
		}

		/// <summary>
		/// The last element of recorded_points is the live tip that Drag overwrites. FixedUpdate
		/// freezes the tip by appending a copy once it is far enough from the previous point. In
		/// straight-line mode nothing is appended, so the note stays as two points: start and tip.
		/// </summary>
		private class NoteRecorder : MonoBehaviour, INoteRecorder
		{
			private T_Note t_note;
			private List<Vector3> recorded_points;
			private Color drawing_color;
			private Material drawing_material;
			private AffineSubspace constraint;
			private Boolean draw_straight_lines;

			public void StartRecording(T_Note t_note, Vector3 start_pt,
			                           Color color, AffineSubspace subspace,
			                           bool draw_straight_lines)
			{
				this.t_note = t_note;
				// The start point is stored twice so that index Count-2 is valid in FixedUpdate
				// from the first step.
				this.recorded_points = new List<Vector3>() { start_pt, start_pt };
				this.constraint = subspace;
				this.draw_straight_lines = draw_straight_lines;
				this.drawing_color = color;
				this.drawing_material =
					SceneLoader.Get<NoteLines>().GetNoteMaterial(color);
			}

			Vector3[] GetFinalPointArray()
			{
				return recorded_points.ToArray();
			}

			void FixedUpdate()
			{
				if(draw_straight_lines) return;
				Vector3 newpt = recorded_points[recorded_points.Count - 1];
				Vector3 lastpt = recorded_points[recorded_points.Count - 2];
				Transform model_trans = SceneLoader.Get<Model>().transform;
				// The distance is scaled to world size by lossyScale.y. With a scale of 2, a
				// model-space gap of 0.0003 becomes 0.0006, which passes the default threshold of
				// 0.0005.
				Single dist = Vector3.Distance(newpt, lastpt) * model_trans.lossyScale.y;
				if(dist >= t_note.recordIntervalDistance) {
					recorded_points.Add(newpt);
				}
			}

			public void Cancel()
			{
				Destroy(this.gameObject);
			}

			/// <summary>
			/// Projects the controller onto the constraint, moves the tip there, and rebuilds the
			/// whole preview mesh from every recorded point on each call.
			/// </summary>
			public void Drag(Controller follow_ctrl)
			{
				Vector3d track_pt = GetPos(follow_ctrl);
				track_pt = constraint.ProjectPointInside(track_pt);

				recorded_points[recorded_points.Count - 1] = (Vector3)track_pt;

				Mesh m = OverlayMesh(drawing_material, null);
				var blr = new NoteLines.BrokenLineRenderer(m);
				blr.AddBrokenLine(recorded_points.ToArray());
				blr.MakeMesh();
			}

			public void Accept()
			{
				// Points are taken before Destroy. Unity destroys at the end of the frame, and the
				// list is not needed afterwards.
				Vector3[] pts = GetFinalPointArray();
				Destroy(this.gameObject);

				NoteLines notelines = SceneLoader.Get<NoteLines>();
				QNoteLine qnl = notelines.AddNewNoteLine(
					KApplyGeometry.ColRGB(this.drawing_color), pts
				);

				var operations_list = new List<object>() {
						new KSetNote(qnl),
						this.t_note.apply_draw_note,
					};
				// The note is already added locally. If sending is refused or not possible, it is
				// hidden again.
				bool accepted = this.t_note.ExecuteNoteOperation(operations_list);
				if(!accepted)
					notelines.HideNoteLine(qnl);
			}
		}

		KApplyGeometry apply_draw_note;
		KApplyGeometry apply_erase_note;

		/// <summary>
		/// Prebuilds the two KApplyGeometry entries that end every draw or erase operation list.
		/// </summary>
		protected override void InitializeTool()
		{
			apply_draw_note = KApplyGeometry.Prebuild("Draw note", GetToolPrefab());
			apply_erase_note = KApplyGeometry.Prebuild("Erase note",
			                                           this.eraseNotePointer.gameObject);
		}

		/// <summary>
		/// Collects note segments swept by the controller, previews them in DELETE_COLOR, and on
		/// Accept splits the touched lines around the erased edges.
		/// </summary>
		private class NoteEraser : INoteRecorder
		{
			private T_Note t_note;
			private HashSet<NoteLines.NodeLinePoint> erase_segments;
			private NoteLines.BrokenLineRenderer erase_renderer;
			private GameObject go_erase;
			private Dictionary<Vector3, int> vertices;
			private const float TIME_PAST = 0.5f;
			private struct Vector3dTime
			{
				internal Vector3d v;
				internal Timed.Time t;
			};
			Queue<Vector3dTime> queue_ctrl_position;

			public NoteEraser()
			{
				erase_segments = new HashSet<NoteLines.NodeLinePoint>();

				Mesh m = new Mesh();
				erase_renderer = new NoteLines.BrokenLineRenderer(m);

				vertices = new Dictionary<Vector3, Int32>();

				queue_ctrl_position = new Queue<Vector3dTime>();

				go_erase = SceneLoader.Get<NoteLines>().CreateRendererLine(
						m, NoteLines.DELETE_COLOR, SceneLoader.Get<Model>().transform
				);
				go_erase.SetActive(false);
			}

			public void StartRecording(T_Note t_note, Vector3 start_pt,
			                           Color color, AffineSubspace subspace,
			                           bool draw_straight_lines)
			{
				this.t_note = t_note;
			}

			public void Cancel()
			{
				DestroyImmediate(go_erase);
			}

			/// <summary>
			/// Gives each new point the next sequential index. A repeated point gets the index it
			/// received first.
			/// </summary>
			private int GetVertexIndex(Vector3 pt)
			{
				int index;
				if(!vertices.TryGetValue(pt, out index)) {
					index = vertices.Count;
					vertices[pt] = index;
				}
				return index;
			}

			public void Drag(Controller follow_ctrl)
			{
				NoteLines notelines = SceneLoader.Get<NoteLines>();

				Vector3d track_pt = GetPos(follow_ctrl);

				queue_ctrl_position.Enqueue(new Vector3dTime() {
						t = Timed.time,
						v = track_pt
				});
				Timed.Time t_past = Timed.time - TIME_PAST;
				// Never empties the queue: the entry just enqueued has t equal to now, which is
				// not before t_past.
				while(queue_ctrl_position.Peek().t < t_past)
					queue_ctrl_position.Dequeue();

				Vector3d p = queue_ctrl_position.Peek().v;
				Double dist_pp = Vector3d.Distance(p, track_pt);
				Double erase_distance = ToolBase.selection.DistanceVertexMin();
				Vector3d cen;
				// If the oldest position within 0.5 seconds is beyond the erase radius, one sphere
				// is made to cover the sweep. For example, with radius 1 and dist_pp 3, the center
				// moves 1/3 of the way toward p, at distance 1 from the controller. The radius
				// becomes 2, so p lies on the sphere's edge.
				if(dist_pp <= erase_distance) {
					cen = track_pt;
				}
				else {
					cen = Vector3d.LerpUnclamped(track_pt, p,
											 	(dist_pp - erase_distance) * 0.5 / dist_pp);
					erase_distance = (erase_distance + dist_pp) * 0.5;
				}

				// Stays null unless a newly seen segment was found, so the mesh is rebuilt and
				// shown only then.
				Vector3[] single_segment = null;
				notelines.HoverOverSegments(cen, erase_distance,
											(NoteLines.NodeLinePoint nlp, float distance2) => {
					// HashSet.Add returns false for segments already collected, so each segment is
					// drawn once.
					if(erase_segments.Add(nlp)) {
						if(single_segment == null) single_segment = new Vector3[2];
						nlp.GetSegment(out single_segment[0], out single_segment[1]);
						erase_renderer.AddBrokenLine(single_segment);
					}
				});
				if(single_segment != null) {
					erase_renderer.MakeMesh(keepCollider: false);
					go_erase.SetActive(true);
				}

				ToolBase.OverlaySphereAtRadius(cen, erase_distance);
			}

			public void Accept()
			{
				// Removes the preview first. The collected segments are then grouped per note key
				// as SymEdge sets.
				Cancel();

				var dict_edges = new Dictionary<Int32, HashSet<SymEdge>>();
				foreach(var nlp in erase_segments) {
					HashSet<SymEdge> hs;
					if(!dict_edges.TryGetValue(nlp.line_key, out hs))
						hs = dict_edges[nlp.line_key] = new HashSet<SymEdge>();
					Vector3 pt1, pt2;
					nlp.GetSegment(out pt1, out pt2);
					hs.Add(new SymEdge(pt1, pt2));
				}

				NoteLines notelines = SceneLoader.Get<NoteLines>();
				List<object> operations = new List<object>();
				foreach(var kv in dict_edges) {
					QNoteLine old_qnl;
					// Keys that can no longer be fetched are skipped. Each fetched line is hidden
					// and erased, then rebuilt from its kept runs.
					if(!notelines.FetchQNoteLine(kv.Key, out old_qnl)) continue;
					notelines.HideNoteLine(old_qnl);
					operations.Add(new T_Note.KSetNote(kv.Key, 1, old_qnl.newlayer));   //1 = erase

					HashSet<SymEdge> hs = kv.Value;
					Vector3[] p = old_qnl.pts;
					Int32 start_index = -1;
					// Runs of edges that are not erased become new lines. For points p0..p4 with
					// edge p1–p2 erased, the loop emits p0..p1 and p2..p4. Each run has at least
					// two points.
					for(Int32 i = 0; i < p.Length; i++) {
						Boolean flush_operation;
						if(i < p.Length - 1) {
							SymEdge se = new SymEdge(p[i], p[i + 1]);
							flush_operation = hs.Contains(se);
						}
						else
							flush_operation = true;
						if(flush_operation) {
							if(start_index >= 0) {
								Vector3[] pp = new Vector3[i + 1 - start_index];
								Array.Copy(p, start_index, pp, 0, i + 1 - start_index);
								var qnl = notelines.AddNewNoteLine(old_qnl.color, pp);
								qnl.newlayer = old_qnl.newlayer;
								operations.Add(new T_Note.KSetNote(qnl));
								start_index = -1;
							}
						}
						else {
							if(start_index < 0) start_index = i;
						}
					}
				}
				// Nothing is sent if no line was fetched.
				if(operations.Count == 0)
					return;
				operations.Add(t_note.apply_erase_note);

				t_note.ExecuteNoteOperation(operations);
			}
		}

		/// <summary>
		/// An Erase that is driven explicitely.
		/// It uses the mechanism of T_Note to offer "undo" and cloud sync.
		/// </summary>
		public class Erase
		{
			private T_Note.NoteEraser note_eraser;
			
			public Erase()
			{
				note_eraser = new T_Note.NoteEraser();
				// NoteEraser.StartRecording uses only the tool argument, so the point, color and
				// subspace passed here have no effect.
				note_eraser.StartRecording(FindTool<T_Note>(), Vector3.zero, Color.white,
				   WholeSpace.singleton, false);
			}

			public void HandleDrag(Controller follow_ctrl)
			{
				note_eraser.Drag(follow_ctrl);
			}

			public void Accept()
			{
				note_eraser.Accept();
			}

			public void Cancel()
			{
				note_eraser.Cancel();
			}
		}

		/// <summary>
		/// In remote mode, straight lines are forced off and the toggle gets no action. The menu
		/// reads the current notes layer, or shows a dash if none is set.
		/// </summary>
		public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
		{
			var cc = ctrl.GetAdditionalData(ref color_choices);
			var rp = SceneLoader.Get<NetworkConn>();
			bool supported = !rp.IsConnectedRemotely();
			if(!supported)
				cc.draw_straight_line = false;

			string layer_name = SettingsLayers.current_notes_layer_name;
			if(String.IsNullOrEmpty(layer_name))
				layer_name = "—";

			return new PopupMenuItem[] {
				new PopupMenuItem("straight lines",
					PopupMenuItem.CheckedIf(cc.draw_straight_line),
					PopupMenuItem.ActionIf(supported, () => cc.draw_straight_line = !cc.draw_straight_line),
					supported ? "Draw straight lines instead of curvy ones" : "Not supported in cloud model viewing mode"),
				new PopupMenuItem(String.Format("layers... (currently '{0}')", layer_name), () =>
				{
					// The dialog is opened through SceneLoader.OneShotEvent instead of directly
					// inside the menu action.
					SceneLoader.OneShotEvent(() =>
					{
						var dialog = PopupDialogsContainer.OpenDialog<SettingsDialog>(ctrl);
						dialog.ActivatePage<SettingsLayers>();
					});
				}, "Open the layers page, where you can\nchange which layer the notes are drawn in"),
			};
		}

		public override bool IsEditTool()
		{
			return false;
		}

		/// <summary>
		/// The tool is usable with either an edit connection or a remote connection.
		/// </summary>
		protected override bool WorksWithConnection()
		{
			var rp = SceneLoader.Get<NetworkConn>();
			return (rp.IsConnectedForEdits() ||
					rp.IsConnectedRemotely());
		}

		protected override Boolean AlwaysStopAfterTriggerRelease()
		{
			return true;
		}

		protected override void HandleDrag(Controller follow_ctrl,
			                               Controller other_ctrl = null)
		{
			// Relies on recorder having been set by StartNote when the press began.
			this.recorder.Drag(follow_ctrl);
		}

		protected override void HandleCancel()
		{
			if(this.recorder != null) {
				this.recorder.Cancel();
				this.recorder = null;
			}
		}

		protected override void HandleAccept()
		{
			// The field is cleared before Accept, so the recorder is dropped even if Accept
			// throws, for example from KSetNote's length check.
			var rec = this.recorder;
			this.recorder = null;
			rec.Accept();
		}

		/// <summary>
		/// Returns false without sending when the connection does not allow edits.
		/// </summary>
		private bool ExecuteNoteOperation(List<object> msgs)
		{
			var rp = SceneLoader.Get<NetworkConn>();
			if(rp.IsConnectedForEdits()) {
				return rp.ExecuteOperations(msgs);
			}
			return false;
		}
	}
}

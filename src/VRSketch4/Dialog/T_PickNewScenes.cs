/*
 * A tool that adds scenes at the head's view position. While dragging, it draws a pointer at the
 * controller that faces a point 3 units ahead of the head. Accept sends an add-scene operation
 * with the eye at the head and the target 16 units along the gaze in model space, then flashes the
 * view white. ContinueDragAfterAccept keeps the tool running and sets more, which switches the
 * hint wording.
 */
using UnityEngine;

namespace VRSketch4.Dialog
{
	class T_PickNewScenes : ToolBase
	{
		public O_Pointer captureScenePointer;

		/// <summary>
		/// Set by ContinueDragAfterAccept and cleared by SettingsScenes.AddScenes.
		/// </summary>
		internal bool more;
        
		public override bool EnableMenuButton()
		{
			return false;
		}

		protected override bool HandleHover(BaroqueUI.Controller controller)
		{
			throw new System.Exception("should not be used");
		}

		protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
		{
			var pos = ShiftUpwards(GetPos(follow_ctrl), GetRot(follow_ctrl), 0.02f);
			var headpos = BaroqueUI.Baroque.GetHeadTransform();
			// The direction is computed in world space, then turned into model space by the
			// inverse model rotation for OverlayPointer.
			var worldpos = model.transform.TransformPoint((Vector3)pos);
			var taker_dir = (headpos.position + headpos.forward * 3) - worldpos;
			var taker_upwards = Quaternion.LookRotation(taker_dir);
			OverlayPointer(pos, Quaternion.Inverse(model.transform.rotation) * taker_upwards, captureScenePointer);

			CustomHint(follow_ctrl, more ? "add more scenes at your view position" : "add scene at your view position");
		}

		protected override void HandleAccept()
		{
			var headpos = BaroqueUI.Baroque.GetHeadTransform();
			var pos = (Vector3d)model.transform.InverseTransformPoint(headpos.position);
			// InverseTransformVector ignores the model's position but applies its rotation and
			// scale, so pos + dir * 16 lies along the gaze in model coordinates.
			var dir = (Vector3d)model.transform.InverseTransformVector(headpos.forward);
			var eye = KApplyGeometry.Vec3a(pos);
			var target = KApplyGeometry.Vec3a(pos + dir * 16);

			var opstack = new System.Collections.Generic.List<object>
			{
				new KAddScene { eye=eye, target=target },
				FindTool<T_Teleport>().apply_add_scene,
			};
			ExecuteOp.ExecuteOperations(opstack);
			SceneLoader.StartCustomCoroutine(Flash());
		}

		private static System.Collections.IEnumerator Flash()
		{
			// Fades to half-transparent white in 0.05 s, holds for 0.06 s, then fades out over 0.2
			// s.
			BaroqueUI.Baroque.FadeToColor(new Color(1, 1, 1, 0.5f), 0.05f);
			yield return new WaitForSeconds(0.05f + 0.010f);
			BaroqueUI.Baroque.FadeToColor(Color.clear, 0.2f);
		}

		protected override bool ContinueDragAfterAccept(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
		{
			more = true;
			return true;
		}


		[System.Serializable]
		public class KAddScene
		{
			public string cmd = "edit_add_scene";
			public double[] eye;
			public double[] target;
		}
	}
}

/*
 * A tool that applies a layer to groups picked with a controller laser. StartTool records the
 * layer and resets the picked set; each drag frame traces a ray, adds the top group of an unlocked
 * subgroup, draws boxes, a hint and the laser line. On accept it builds an operation list: one
 * pick per group, the layer apply, then T_Select's apply_layer entry, in its KeepSelected form
 * when the current selection was included.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace VRSketch4.Dialog
{

	class T_ApplyLayer : ToolBase
	{
		public Material applyMat;
		public Material cantApplyMat;
		public Material hoverMat;
		public Material changeMat;

		Model.Layer layer;
		internal System.Action reenable;

		HashSet<GroupGeometry> selected_groups;
		bool selected_the_current_selection;


		public void StartTool(Model.Layer layer)
		{
			this.layer = layer;

			LaserFinder.ClearCache();
			selected_groups = new HashSet<GroupGeometry>();
			selected_the_current_selection = false;
		}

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
			LaserFinder.RayTrace(follow_ctrl, out var ray, out float hit_dist, out var sel);

			var color = cantApplyMat;
			string message = "pick a group to apply layer to";
			if (sel != null && sel.IsSubgroup(false) && !sel.IsLocked(ref message))
			{
				// Add returns false for a group already picked, so the checks below run only the
				// first time a group is hit.
				if (selected_groups.Add(((Selection.SelectGroup)sel).topggeom))
				{
					if (follow_ctrl.triggerPressed)
					{
						// The first time a hit group belongs to the current selection, every
						// unlocked selected group joins the set; the flag limits this to once per
						// drag.
						if (!selected_the_current_selection)
						{
							// if 'sel' is within the current selection, add all unlocked selected groups to selected_groups
							if (selection.IsTogetherWithSelection(sel))
							{
								selected_the_current_selection = true;
								foreach (var sel1 in T_Select.GetUnlockedSelection())
								{
									if (sel1 is Selection.SelectGroup)
										selected_groups.Add(((Selection.SelectGroup)sel1).topggeom);
								}
							}
						}
					}
				}

				color = applyMat;
				message = string.Format("apply layer '{0}'", layer.name);
			}

			DrawSelection(!follow_ctrl.triggerPressed);

			// Without the trigger the set is emptied each frame, so only the hovered group is
			// boxed, in hoverMat.
			if (!follow_ctrl.triggerPressed)
				selected_groups.Clear();

			CustomHint(follow_ctrl, message);
			if (hit_dist > 0)
			{
				// The drawn laser is capped at 1000; with a hit distance of 0 or less no line is
				// drawn.
				if (hit_dist > 1000)
					hit_dist = 1000;
				OverlayEdge(ray.origin, ray.origin + hit_dist * ray.direction, color);
			}
		}

		void DrawSelection(bool hover)
		{
			if (selected_groups.Count > 0)
			{
				using (var lk = model.geometry.WaitReadAccess())
				{
					foreach (var a_gg in selected_groups)
					{
						var bounds = lk.ComputeBounds(a_gg.gdef.cdef);
						var box = new NotAlignedBounds(bounds, a_gg.gdef.matrix, 0);
						OverlayBox(box, hover ? hoverMat : changeMat);
					}
				}
			}
		}

		protected override void HandleCancel()
		{
			reenable();
			selected_groups = null;
		}

		protected override void HandleAccept()
		{
			DrawSelection(false);

			// The set is kept here because HandleCancel nulls the field and calls reenable.
			var selection = selected_groups;
			HandleCancel();
			if (selection.Count == 0)
				return;

			var opstack = new List<object>();
			foreach (var g in selection)
				opstack.Add(new T_Move.KPickGroup { id = g.gdef.group_id });

			opstack.Add(new SettingsLayers.KChangeLayer { name = layer.name, op = "apply" });

			var tool_select = FindTool<T_Select>();
			switch (selected_the_current_selection)
			{
				case false: opstack.Add(tool_select.apply_layer); break;
				case true: opstack.Add(tool_select.apply_layer.KeepSelected); break;
			}
			ExecuteOp.ExecuteOperations(opstack);
		}
	}
}

/*
 * Builds the scenes settings page as a scrolling list: a warehouse entry at the top, one row per
 * scene in the model's all_scenes, then an add-scenes button, along with a rotate-world toggle
 * whose value is cached in a static nullable and stored in the registry. Clicking a scene row
 * sends a change-to-scene operation when connected for edits; otherwise it teleports locally. Each
 * row has a knob, visible only while the row is highlighted or pressed, that opens a rename/delete
 * menu. Rename and delete go out as serializable command objects, each followed in the same
 * operation list by the matching KeepSelected entry of T_Select.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;



namespace VRSketch4.Dialog
{
	public class SettingsScenes : PageDlg
	{
		public RectTransform contentRtr;
		public ButtonWithTransition sceneItemPrefab;
		public Transform warehouseItemsPrefab;
		public Button addScenesPrefab;

		public float marginTop;
		public float marginBottom;
		public float sceneItemHeight;
		public float minScroll;
		public float warehouseItemHeight;
		public float addScenesY;

		/// <summary>
		/// Null until the first read, so the registry is read at most once; after that the cached
		/// value wins, and SetOptionRotateWorld updates both together. With no stored value the
		/// default "1" turns the option on.
		/// </summary>
		static bool? opt_rotate_world = null;
		public static bool GetOptionRotateWorld()
		{
			if (!opt_rotate_world.HasValue)
			{
				opt_rotate_world = (MessageBox.ReadRegistry("unity_scene_rotate_world", "1") == "1");
			}
			return opt_rotate_world.Value;
		}
		static void SetOptionRotateWorld(bool value)
		{
			opt_rotate_world = value;
			MessageBox.WriteRegistry("unity_scene_rotate_world", value ? "1" : "0");
		}


		public override void PreparePanel()
		{
			// The page is rebuilt from scratch on every call, so old rows and their listeners are
			// removed first.
			PopulationDlg.DestroyContent(contentRtr);

			var scenes = SceneLoader.Get<Model>().all_scenes;
			int scene_count = (scenes == null ? 0 : scenes.Count);
			float content_height = scene_count * sceneItemHeight;

			float containing_height = (contentRtr.parent as RectTransform).rect.height;

			// The height is at least the viewport plus minScroll, so the list can always scroll a
			// little. Example: 3 scenes at 50, margins 10 and 10, warehouse row 60 gives 230; with
			// a 400 viewport and minScroll 20 the result is 420.
			contentRtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(marginBottom + content_height + warehouseItemHeight + marginTop, containing_height + minScroll));

			// Y positions run downward from the top edge: the warehouse row sits below the top
			// margin, and each scene row is one sceneItemHeight lower.
			float uiy = - marginTop - warehouseItemHeight;



			var warehouseitems = Instantiate(warehouseItemsPrefab, contentRtr);
			warehouseitems.transform.localPosition = new Vector3(0, uiy, 0);


			var warehouseItemsButton = warehouseitems.GetComponentInChildren<ButtonWithTransition>();
			warehouseItemsButton.onClick.AddListener(delegate
			{
				// Each layer whose visibility differs from its default is reset before teleporting
				// back, and the teleport is told whether anything changed.
				bool change_visible_layers = false;
				if (SceneLoader.Get<Model>().all_layers != null)
				{
					foreach (var lyr in SceneLoader.Get<Model>().all_layers)
					{
						if (lyr.visible != lyr.default_visible)
						{
							lyr.visible = lyr.default_visible;
							change_visible_layers = true;
						}
					}
				}

				new Model.TeleportingBackToWarehouse { change_visible_layers = change_visible_layers }.Start();
				PopupDialogCanvas.Deselect();
			});


			for (int i = 0; i < scene_count; i++)
			{
				var model_scene = scenes[i];
				uiy -= sceneItemHeight;

				var scene = Instantiate(sceneItemPrefab, contentRtr);
				scene.transform.localPosition = new Vector3(0, uiy, 0);
				scene.GetComponentInChildren<Text>().text = model_scene.name;
				// A per-iteration copy, because the closures below would otherwise all see the
				// shared loop variable's final value.
				int scene_index = i;
				scene.onClick.AddListener(delegate
				{
					// When connected, the change goes through the network as an index-based
					// operation; otherwise the local model teleports to the stored location with
					// the stored hidden layers.
					if (SceneLoader.Get<NetworkConn>().IsConnectedForEdits())
					{
						var opstack = new List<object>
						{
							new KChangeToScene { index=scene_index },
						};
						SceneLoader.Get<NetworkConn>().ExecuteOperations(opstack, true);
					}
					else
						SceneLoader.Get<Model>().TeleportCommand(model_scene.v_location, model_scene.hidden_layers);
				});

				var knob = scene.transform.Find("Knob").GetComponent<GraphicWithClick>();
				var knob_image = knob.GetComponentInChildren<Image>();
				knob.onPointerEnter = delegate { knob_image.color = knob.color.CustomizeAlpha(1); };
				knob.onPointerExit = delegate { knob_image.color = Color.white; };
				knob.onPointerDown = delegate { StartCoroutine(ShowMenu(scene_index, model_scene.name)); };

				var knob_go = knob.gameObject;
				// The knob starts hidden; the transition callback shows it only in the Highlighted
				// or Pressed state.
				knob_go.SetActive(false);
				scene.onStateTransition = delegate (ButtonWithTransition.TransitionState state) {
					knob_go.SetActive(state == ButtonWithTransition.TransitionState.Highlighted || state == ButtonWithTransition.TransitionState.Pressed);
				};
			}

			var add_button = Instantiate(addScenesPrefab, contentRtr);
			// Centred horizontally at half the content width and placed addScenesY below the last
			// row.
			add_button.transform.localPosition = new Vector3(contentRtr.rect.width * 0.5f, uiy - addScenesY, 0);
			add_button.onClick.AddListener(AddScenes);
			add_button.interactable = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
			


			var rotateWorld = transform.Find("RotateWorld").GetComponent<Toggle>();
			// Listeners are cleared before isOn is set, so loading the value does not write it
			// back, and repeated rebuilds do not stack handlers.
			rotateWorld.onValueChanged.RemoveAllListeners();
			rotateWorld.isOn = GetOptionRotateWorld();
			rotateWorld.onValueChanged.AddListener(SetOptionRotateWorld);


			// While the pick-new-scenes tool is active, the list scrolls to its bottom end, where
			// the add button sits.
			if (ToolBase.GetCurrentlyUsedTool() is T_PickNewScenes)
				GetComponentInChildren<ScrollRect>().normalizedPosition = Vector2.zero;
		}



		public static void UpdatedSceneList()
		{
			SettingsDialog.RefreshPage<SettingsScenes>();
		}

		/// <summary>
		/// Hands off to the T_PickNewScenes component on this object with the last-used controller;
		/// clearing more makes its hint start with the single-scene wording.
		/// </summary>
		void AddScenes()
		{
			var ctrl = PopupDialogCanvas.most_recent_ctrl;
			var tool = GetComponent<T_PickNewScenes>();
			tool.more = false;
			PopupDialogCanvas.Deselect();
			ToolBase.StartUsingTool(tool, ctrl, false);
		}



		IEnumerator ShowMenu(int scene_index, string old_name)
		{
			// Read once when the menu opens; both items get their action through ActionIf with
			// this value.
			bool connected = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
			var items = new List<PopupMenuItem>
			{
				new PopupMenuItem("rename...", PopupMenuItem.ActionIf(connected, delegate { StartCoroutine(RenameScene(scene_index, old_name)); })),
				new PopupMenuItem("delete (no undo!)", PopupMenuItem.ActionIf(connected, delegate { DeleteScene(scene_index, old_name); })),
			};
			return ShowMenuCoroutine(PopupDialogCanvas.most_recent_ctrl, items);
		}


		void DeleteScene(int scene_index, string old_name)
		{
			// The delete command and T_Select's KeepSelected entry are executed together as one
			// operation list.
			var opstack = new List<object>
			{
				new KDeleteScene { index=scene_index, old_name=old_name },
				ToolBase.FindTool<T_Select>().apply_delete_scene.KeepSelected,
			};
			ExecuteOp.ExecuteOperations(opstack);
		}


		IEnumerator RenameScene(int scene_index, string old_name)
		{
			// The keypad opens prefilled with the current name, and its callback sends both the
			// old and the new name.
			return ShowTextKeypadCoroutine(PopupDialogCanvas.most_recent_ctrl, "Rename Scene", old_name,
				delegate (string new_name)
				{
					var opstack = new List<object>
					{
						new KRenameScene { index=scene_index, old_name=old_name, new_name=new_name },
                        ToolBase.FindTool<T_Select>().apply_rename_scene.KeepSelected,
					};
					ExecuteOp.ExecuteOperations(opstack);
				});
		}

		public void ResetOrientation()
		{
			new Model.TeleportingTurnInPlace(transform.position).Start();
		}



		/// <summary>
		/// The cmd string names the command; index is the scene's position in all_scenes.
		/// </summary>
		[Serializable]
		public class KChangeToScene
		{
			public string cmd = "change_to_scene";
			public int index;
		}

		[Serializable]
		public class KDeleteScene
		{
			public string cmd = "edit_delete_scene";
			public int index;
			public string old_name;
		}

		[Serializable]
		public class KRenameScene
		{
			public string cmd = "edit_rename_scene";
			public int index;
			public string old_name;
			public string new_name;
		}
	}
}

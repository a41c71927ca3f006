/*
 * Builds a scrollable settings page listing the model's layers, one row per layer, with a
 * visibility toggle, a notes-layer icon, and two hover-only buttons: a knob that opens a popup
 * menu and a group button that starts the apply-layer tool. Every edit is sent as a command object
 * paired with a T_Select apply callback through ExecuteOp.ExecuteOperations. When the model uses
 * cloud layers, visibility is instead changed locally and pushed with
 * NetworkConn.ChangeVisibleLayers. The static current_notes_layer_name is shared by the rows, the
 * menu and UpdatedLayerList, which resets it whenever that layer disappears or is hidden, then
 * refreshes the page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;



namespace VRSketch4.Dialog
{
    public class SettingsLayers : PageDlg
    {
        public RectTransform contentRtr;
        public Transform layerItemPrefab;
        public Button addLayerPrefab;
        public UnityEngine.UI.Text helpText;
        public float marginTop;
        public float marginBottom;
        public float layerItemHeight;
        public float minScroll;
        public float addLayerY;

        /// <summary>
        /// Static, so it survives page rebuilds; null or empty means no layer is chosen, and each
        /// row compares its own layer name against it to decide whether to show the notes icon.
        /// </summary>
        public static string current_notes_layer_name;    // bound to actual layername (not "<drawing current layer>")

        public override void PreparePanel()
        {
            // PreparePanel rebuilds every row from scratch on each refresh, so the old rows must
            // be removed first.
            PopulationDlg.DestroyContent(contentRtr);

            Model model = SceneLoader.Get<Model>();
            Model.Layer[] all_layers = model.all_layers;
            // A null layer array is treated as zero rows, so only the add button or help text is
            // placed.
            int layer_number = all_layers != null ? all_layers.Length : 0;
            bool can_edit = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
            bool cloud_layers = model.cloud_layers;

            // Example: 3 layers of height 40 with margins 10 and 10 give 140; if the viewport is
            // 300 tall and minScroll is 1, the content gets 301, so it is never shorter than the
            // viewport plus minScroll.
            float content_height = layer_number * layerItemHeight + marginTop + marginBottom;
            float scroll_height = ((RectTransform)contentRtr.parent).rect.height + minScroll;
            contentRtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(content_height, scroll_height));

            float y = -marginTop;
            // Sorting works on a copy so the model's own array keeps its order.
            Model.Layer[] sorted_all_layers = new Model.Layer[layer_number];
            all_layers?.CopyTo(sorted_all_layers, 0);

            // Sorting starts at index 1, so the first layer stays on top and the rest are ordered
            // case-insensitively; for example [Layer0, b, A] becomes [Layer0, A, b].
            if (layer_number > 1)
                Array.Sort(sorted_all_layers, 1, sorted_all_layers.Length - 1, Comparer<Model.Layer>.Create((l1, l2) => String.Compare(l1.name, l2.name, StringComparison.CurrentCultureIgnoreCase)));

            bool first = true;

            foreach (Model.Layer layer in sorted_all_layers)
            {
                // Copied into a per-iteration local so each closure sees whether its own row is
                // the first one.
                bool is_first = first;
                first = false;

                void default_action() { StartCoroutine(ShowMenu(layer)); }

 
                // y is lowered before placing, so the first row sits at -(marginTop +
                // layerItemHeight).
                y -= layerItemHeight;
                Transform layerItem = Instantiate(layerItemPrefab, contentRtr);

                layerItem.localPosition = new Vector3(0, y, 0);
                layerItem.GetComponentInChildren<Text>().text = layer.name;

                Toggle visible = layerItem.Find("Visible").GetComponent<Toggle>();
                visible.isOn = layer.visible;
                // In cloud mode every toggle works; otherwise only non-first rows, and only while
                // connected for edits.
                visible.interactable = (!is_first && can_edit) || cloud_layers;
                visible.onValueChanged.AddListener((value) => ChangeLayerVisibility(is_first, layer, value));
                // The hint is removed from toggles that cannot be used.
                if (!visible.interactable) Destroy(visible.GetComponent<HintInPopupDialog>());


                GraphicWithClick knob = layerItem.Find("Knob").GetComponent<GraphicWithClick>();
                Image knob_image = knob.GetComponentInChildren<Image>();
                knob.onPointerEnter = () => knob_image.color = knob.color.CustomizeAlpha(1);
                knob.onPointerExit = () => knob_image.color = Color.white;
                knob.onPointerDown = default_action;
                GameObject knob_go = knob.gameObject;
                // Hidden until the pointer enters the whole row.
                knob_go.SetActive(false);


                GraphicWithClick layernotes = layerItem.Find("Notes").GetComponent<GraphicWithClick>();
                if (cloud_layers)
                {
                    layernotes.gameObject.SetActive(false);
                } else
                {
                    Image layernotes_image = layernotes.GetComponentInChildren<Image>();

                    // Shown only on the row of the current notes layer.
                    layernotes_image.enabled = layer.name == current_notes_layer_name;
                    layernotes.onPointerEnter = () => {
                        layernotes_image.enabled = true;
                        // On hover, the current notes layer shows a full-white icon and any other
                        // layer shows a half-transparent preview.
                        layernotes_image.color = layer.name == current_notes_layer_name ? Color.white : Color.white.CustomizeAlpha(0.5f);
                    };
                    layernotes.onPointerExit = () => layernotes_image.enabled = layer.name == current_notes_layer_name;
                    layernotes.onPointerDown = () =>
                    {
                        // Choosing a layer for notes also makes it visible if it was hidden; the
                        // refresh is deferred through OneShotEvent so that every row's icon is
                        // redrawn.
                        current_notes_layer_name = layer.name;
                        if (!layer.visible) ChangeLayerVisibility(is_first, layer, true);
                        SceneLoader.OneShotEvent(SettingsDialog.RefreshPage<SettingsLayers>);
                    };
                }


                GraphicWithClick group = layerItem.Find("Group").GetComponent<GraphicWithClick>();
                Image group_image = group.GetComponentInChildren<Image>();
                group.onPointerEnter = () => group_image.color = group.color.CustomizeAlpha(1);
                group.onPointerExit = () => group_image.color = Color.white;
                // The controller is read at click time and passed on, so the tool follows the hand
                // that clicked.
                group.onPointerDown = () => StartCoroutine(ApplyLayer(PopupDialogCanvas.most_recent_ctrl, layerItem, layer));
                GameObject group_go = group.gameObject;
                group_go.SetActive(false);


                Color inactive_color = Color.clear;
                Color active_color = new Color(1.0f, 1.0f, 1.0f, 0.1f);

                GraphicWithClick wholeitem = layerItem.GetComponent<GraphicWithClick>();
                wholeitem.onPointerEnter = () =>
                {
                    wholeitem.color = active_color;
                    knob_go.SetActive(true);
                    // The group button appears only when edits are allowed.
                    group_go.SetActive(can_edit);
                };
                wholeitem.onPointerExit = () => {
                    wholeitem.color = inactive_color;
                    knob_go.SetActive(false);
                    group_go.SetActive(false);
                };
                wholeitem.color = inactive_color;

            }
            // Placed addLayerY below the last row and offset by half the content width.
            Vector3 pos = new Vector3(contentRtr.rect.width * 0.5f, y - addLayerY, 0);
            // A remote connection without cloud layers gets help text instead of the add-layer
            // button.
            if (SceneLoader.Get<NetworkConn>().IsConnectedRemotely() && !cloud_layers)
            {
                Text text = Instantiate(helpText, contentRtr);
                text.transform.localPosition = pos;
            } else
            {
                Button btn = Instantiate(addLayerPrefab, contentRtr);
                btn.transform.localPosition = pos;
                btn.onClick.AddListener(AddLayer);
                btn.interactable = can_edit;
            }
        }

        IEnumerator ApplyLayer(BaroqueUI.Controller ctrl, Transform layerItem, Model.Layer layer)
        {
            // Waiting one frame lets the popup's own click handling finish before the tool starts.
            yield return null; // to prevent ApplyLayer begin cancelled by the popup action

            GameObject mask = layerItem.Find("Mask").gameObject;
            // The row stays masked until the tool calls reenable.
            mask.SetActive(true);

            while (ctrl.triggerPressed) yield return null;

            // Other active tools and trackers are stopped so the new tool takes over the
            // controller.
            ToolBase.CancelFollowTool();
            PopupDialogTool.StopAllTrackers();

            T_ApplyLayer tool = GetComponentInChildren<T_ApplyLayer>();
            tool.StartTool(layer);
            // The `if (mask)` check skips the call when the row has already been destroyed by a
            // page rebuild.
            tool.reenable = () => { if (mask) mask.SetActive(false); };
            ToolBase.StartUsingTool(tool, ctrl, true);
        }

        [Serializable]
        public class KChangeLayer { public string cmd = "edit_change_layer"; public string name; public string op; }

        /// <summary>
        /// In cloud mode the flag is set directly and the visible set is sent to the network;
        /// otherwise a show/hide command is sent only when connected for edits and only for a row
        /// that is not the first; in every other case nothing happens.
        /// </summary>
        void ChangeLayerVisibility(bool layer0, Model.Layer layer, bool visibility)
        {
            if (SceneLoader.Get<Model>().cloud_layers)
            {
                layer.visible = visibility;
                SceneLoader.Get<NetworkConn>().ChangeVisibleLayers();
            }
            else if (SceneLoader.Get<NetworkConn>().IsConnectedForEdits())
            {
                if (layer0) return;

                T_Select select_tool = ToolBase.FindTool<T_Select>();
                // The command and its apply callback must match: "show" pairs with
                // apply_show_layer and "hide" with apply_hide_layer.
                var op = new List<object> { new KChangeLayer { name = layer.name, op = visibility ? "show" : "hide" }, visibility ? select_tool.apply_show_layer : select_tool.apply_hide_layer };
                ExecuteOp.ExecuteOperations(op);
            }
        }
        [Serializable]
        public class KDeleteLayer { public string cmd = "edit_delete_layer"; public string name; public int remove_geometry; }
        [Serializable]
        public class KRenameLayer { public string cmd = "edit_rename_layer"; public string name; public string new_name; }
        [Serializable]
        public class KLayerTransferNotes { public string cmd = "edit_layer_transfer_notes"; public string old_layer; public string new_layer; }

        void AddLayer()
        {
            T_Select select_tool = ToolBase.FindTool<T_Select>();
            var op = new List<object> { new KSimpleCommand("edit_add_layer"), select_tool.apply_add_layer };
            ExecuteOp.ExecuteOperations(op);
        }

        /// <summary>
        /// Rename and delete are enabled only when connected and the layer is not named "Layer0".
        /// Transfer is enabled only when connected, a notes layer is set, and it differs from this
        /// layer; otherwise the labels show "—" and the hint gives the reason.
        /// </summary>
        IEnumerator ShowMenu(Model.Layer layer)
        {
            bool connected = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();

            bool permit_rename_delete = layer.name != "Layer0" && connected;
            bool permit_transfer = false;
            string current_layer = "—";
            string wttransfer_hint, transfer_hint;

            if (!connected)
            {
                wttransfer_hint = transfer_hint = "Cannot organize notes in layers inside cloud models";
            }
            else if (String.IsNullOrEmpty(current_notes_layer_name))
            {
                wttransfer_hint = transfer_hint = "Invalid current layer";
            }
            else if (layer.name == current_notes_layer_name)
            { 
                wttransfer_hint = transfer_hint = "First select the target layer by\nmoving the icon 'Draw notes in this layer'";
            }
            else
            {
                permit_transfer = true;
                current_layer = current_notes_layer_name;
                wttransfer_hint = "Transfer all notes FROM this layer\nINTO the currently selected layer";
                transfer_hint = "Transfer all notes INTO this layer\nFROM the currently selected layer";
            }

            List<PopupMenuItem> items = new List<PopupMenuItem>{
                new PopupMenuItem("rename...", PopupMenuItem.ActionIf(permit_rename_delete, () =>   StartCoroutine(RenameLayer(layer)))),
                new PopupMenuItem("delete layer, move content to Layer0", PopupMenuItem.ActionIf(permit_rename_delete, () => DeleteLayer(layer, false))),
                new PopupMenuItem("delete layer, delete content", PopupMenuItem.ActionIf(permit_rename_delete, () => DeleteLayer(layer, true))),
                PopupMenuItem.separator,
                new PopupMenuItem(String.Format("move notes from '{0}' to '{1}'", layer.name, current_layer), PopupMenuItem.ActionIf(permit_transfer, () => TransferNotes(layer.name, current_layer)), wttransfer_hint),
                new PopupMenuItem(String.Format("move notes from '{0}' to '{1}'", current_layer, layer.name), PopupMenuItem.ActionIf(permit_transfer, () => TransferNotes(current_layer, layer.name)), transfer_hint),
            };

            // The menu coroutine is returned, not yielded, so StartCoroutine(ShowMenu(...)) runs
            // it directly.
            return ShowMenuCoroutine(PopupDialogCanvas.most_recent_ctrl, items);
        }

        void DeleteLayer(Model.Layer layer, bool remove_geometry)
        {
            T_Select select_tool = ToolBase.FindTool<T_Select>();
            // The remove_geometry flag is sent as 1 or 0.
            var op = new List<object> { new KDeleteLayer { name = layer.name, remove_geometry = remove_geometry ? 1 : 0 }, select_tool.apply_delete_layer };
            ExecuteOp.ExecuteOperations(op);
        }

        IEnumerator RenameLayer(Model.Layer layer)
        {
            return ShowTextKeypadCoroutine(PopupDialogCanvas.most_recent_ctrl,
                "Rename Layer", layer.name, (string new_name) => {
                    T_Select select_tool = ToolBase.FindTool<T_Select>();
                    // Uses the KeepSelected variant of the rename callback.
                    var op = new List<object> { new KRenameLayer { name = layer.name, new_name = new_name }, select_tool.apply_rename_layer.KeepSelected };
                    ExecuteOp.ExecuteOperations(op);
                });
        }

        void TransferNotes(string old_layer, string new_layer)
        {
            T_Select select_tool = ToolBase.FindTool<T_Select>();
            var op = new List<object> { new KLayerTransferNotes { old_layer = old_layer, new_layer = new_layer }, select_tool.apply_layer_transfer_notes };
            ExecuteOp.ExecuteOperations(op);
        }

        /// <summary>
        /// Called after the layer list changes. If the notes layer has been removed or hidden, the
        /// name is cleared; a null name then falls back to the first layer in model order, without
        /// checking whether that layer is visible.
        /// </summary>
        public static void UpdatedLayerList()
        {
            Model.Layer[] all_layers = SceneLoader.Get<Model>().all_layers;

            // if the current layer vanishes or is made invisible, find another one
            if (!String.IsNullOrEmpty(current_notes_layer_name))
            {
                bool exists_and_is_visible = false;
                foreach (Model.Layer layer in all_layers)
                    if (layer.name == current_notes_layer_name) { exists_and_is_visible = layer.visible; break; }
                if (!exists_and_is_visible) current_notes_layer_name = null;
            }
            if (current_notes_layer_name == null && all_layers.Length != 0) current_notes_layer_name = all_layers[0].name;

            SettingsDialog.RefreshPage<SettingsLayers>();
        }

    }
}

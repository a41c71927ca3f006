/*
 * UpdateComponentList rebuilds the model's external component list from a command, and
 * UpdateComponentThumbnail caches PNG bytes by component id; both refresh this page only when it
 * is the current page of an open settings dialog. PreparePanel rebuilds every row, decodes cached
 * thumbnails into textures that the page owns, and asks for each missing thumbnail once until
 * ClearComponentExtras resets the static caches. Pressing a row starts a coroutine that hands the
 * chosen model to the dialog's T_PlaceWarehouseModel tool and shows the row's mask until the tool
 * ends.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /* The "Components" page: the component definitions of the SketchUp model, sent as "components"
     * (names[i], id_list[i], and in v 9 numbers each: the bounds' min and max and the insertion point),
     * with the thumbnails that SketchUp sends on request as "component_thumbnail" (id, PNG raw data).
     * Pressing a component places a new instance of it with T_PlaceWarehouseModel.
     */
    public class SettingsComponents : PageDlg
    {
        public RectTransform contentRtr;
        public Transform componentItemPrefab;       // a GraphicWithClick with a Text, a RawImage and a "Mask" child
        public float marginTop;
        public float componentItemHeight;

        /// <summary>
        /// Static, so thumbnails survive the page being rebuilt or the dialog being reopened.
        /// </summary>
        static readonly Dictionary<int, byte[]> thumbnails = new Dictionary<int, byte[]>();
        /// <summary>
        /// Ids already asked for, so rebuilding the page while a reply is pending does not send the
        /// request again.
        /// </summary>
        static readonly HashSet<int> thumbnails_requested = new HashSet<int>();
        /// <summary>
        /// Textures created by PreparePanel; each rebuild destroys the previous ones.
        /// </summary>
        readonly List<Texture2D> icons = new List<Texture2D>();

        [System.Serializable]
        public class KComponentThumbnail
        {
            public string cmd = "component_thumbnail";
            public int id;
        }

        public static void UpdateComponentList(QCommand command)
        {
            var list = SceneLoader.Get<Model>().all_external_components;
            list.Clear();
            // v holds three points per component: component 1 uses points[3] and points[4] as
            // bounds corners and points[5] as its insertion point. A missing list counts as empty.
            var points = QCommand.Vec3dList(command.v) ?? new Vector3d[0];
            for (int i = 0; command.names != null && i < command.names.Length; i++)
            {
                // A component without a matching entry in id_list gets id -1.
                var comp = new Model.ExternalComponent
                {
                    id = command.id_list != null && i < command.id_list.Length ? command.id_list[i] : -1,
                    name = command.names[i],
                };
                // A component whose triple is incomplete keeps the default bounds and insertion
                // point.
                if (3 * i + 2 < points.Length)
                {
                    // Starting from a zero-size box at the first corner and encapsulating the
                    // second gives the box spanning both, whichever corner is smaller.
                    var bounds = new Bounds((Vector3)points[3 * i], Vector3.zero);
                    bounds.Encapsulate((Vector3)points[3 * i + 1]);
                    comp.bounds = bounds;
                    comp.insertion_point = points[3 * i + 2];
                }
                list.Add(comp);
            }
            SettingsDialog.RefreshPage<SettingsComponents>();
        }

        public static void UpdateComponentThumbnail(QCommand command)
        {
            thumbnails[command.id] = command._rawdata;
            SettingsDialog.RefreshPage<SettingsComponents>();
        }

        public static void ClearComponentExtras()
        {
            thumbnails.Clear();
            thumbnails_requested.Clear();
        }

        public override void PreparePanel()
        {
            // Rows and their textures are destroyed before new ones are made, so repeated
            // refreshes do not pile up.
            DestroyContent(contentRtr);
            foreach (var icon in icons)
                Destroy(icon);
            icons.Clear();

            var components = SceneLoader.Get<Model>().all_external_components ?? new List<Model.ExternalComponent>();
            // Content height is the top margin plus one row per component: marginTop 10, row
            // height 30 and 4 components give 130.
            contentRtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, marginTop + components.Count * componentItemHeight);
            float y = -marginTop;
            foreach (var comp in components)
            {
                // y is lowered before placing, so the first row sits at -(marginTop + itemHeight),
                // e.g. -40 with the numbers above.
                y -= componentItemHeight;
                var item = Instantiate(componentItemPrefab, contentRtr);
                item.localPosition = new Vector3(0, y, 0);
                item.GetComponentInChildren<Text>().text = comp.name;

                // A missing thumbnail is requested only if not asked for yet, and is recorded only
                // when the send reports success, so a failed send is retried on the next rebuild.
                if (thumbnails.TryGetValue(comp.id, out var png))
                {
                    // A 1x1 placeholder; LoadImage replaces its size and pixels with those of the
                    // PNG.
                    var icon = new Texture2D(1, 1);
                    icon.LoadImage(png);
                    icons.Add(icon);
                    item.GetComponentInChildren<RawImage>().texture = icon;
                }
                else if (!thumbnails_requested.Contains(comp.id) &&
                         SceneLoader.Get<NetworkConn>().ExecuteDirectOperation(new KComponentThumbnail { id = comp.id }))
                    thumbnails_requested.Add(comp.id);

                var mdl = new WarehouseData.WarehouseModel { source = "component", id = comp.id.ToString(), name = comp.name };
                var click = item.GetComponent<GraphicWithClick>();
                // The controller is read at press time, so it is the one that pressed the row.
                click.onPointerDown = () => StartCoroutine(PlaceComponent(PopupDialogCanvas.most_recent_ctrl, item, mdl));
            }
        }

        System.Collections.IEnumerator PlaceComponent(BaroqueUI.Controller ctrl, Transform item, WarehouseData.WarehouseModel mdl)
        {
            // The rest runs on the next frame, after the pointer-down handling that started it has
            // returned.
            yield return null;
            ToolBase.CancelFollowTool();
            PopupDialogTool.StopAllTrackers();

            // Found even while inactive.
            var tool = GetComponentInParent<SettingsDialog>().GetComponentInChildren<T_PlaceWarehouseModel>(true);
            tool.mdl = mdl;
            var mask = item.Find("Mask").gameObject;
            mask.SetActive(true);
            // The mask stays visible while the tool is in use; the tool's cancel and accept both
            // call reenable. The check skips a mask whose row was destroyed by a rebuild in the
            // meantime.
            tool.reenable = () => { if (mask) mask.SetActive(false); };
            ToolBase.StartUsingTool(tool, ctrl, false);
        }
    }
}

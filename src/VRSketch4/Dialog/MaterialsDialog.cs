/*
 * Shows a scrollable grid of material spheres for one page of materials, highlights the sphere a
 * controller points at, and turns menu choices into edit operations sent through NetworkConn.
 * MaterialsDialog picks the page from its dropdown, and TryGetMaterialBaseContent hands static
 * callers the content object of that page. A MaterialBaseContent subclass supplies the page's
 * materials and current index; UpdateMatList rebuilds the spheres, OnRectTransformDimensionsChange
 * lays them out, and UpdateCurrentMaterial places the current-material marker. Pointer events
 * reach SetState, while ray picking from afar uses TryPickMaterialFromRay and
 * EnterTemporarilyFromAfar with a per-frame countdown. Rebuilds requested while inactive or before
 * Start are deferred through update_pending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// Base of one page of material spheres: subclasses only supply the material array and the
    /// current index, while this class owns the sphere objects, their grid layout, the
    /// current-material marker, the highlight with its label and menu, and the edit commands built
    /// from that menu.
    /// </summary>
    public abstract class MaterialBaseContent : MonoBehaviour
    {
        /// <summary>
        /// Cloned once per material under this transform; each clone's materialIndex is its
        /// position in spheres, which is what ray picking reports back.
        /// </summary>
        public MaterialSphere spherePrefab;
        /// <summary>
        /// Each marker is instantiated once as a child of a sphere, then reparented when it moves
        /// to another sphere.
        /// </summary>
        public Transform sphereCurrentPrefab, sphereHighlightPrefab;
        /// <summary>
        /// x is the minimum cell width that sets the column count, and y is the row height.
        /// </summary>
        public Vector2 gridMin;
        /// <summary>
        /// Padding above and below the rows, counted in the content height and in each sphere's y
        /// offset.
        /// </summary>
        public float extraY;
        /// <summary>
        /// Picked in MakeSphereHighlight: pressed wins over current, and current wins over plain.
        /// </summary>
        public Material sphereHighlightMat, sphereHighlightPressedMat, sphereHighlightCurMat;
        /// <summary>
        /// When set, sphere 0 shows this material instead of a color if it holds the default
        /// material.
        /// </summary>
        public Material defaultBackMat;

        /// <summary>
        /// Parallel to srcmats by index after UpdateMatList; each entry is tested with Unity's
        /// destroyed-object check before use.
        /// </summary>
        List<MaterialSphere> spheres = new List<MaterialSphere>();
        protected SourceMaterial[] srcmats;
        /// <summary>
        /// Maps a material back to its sphere index; rebuilt on every UpdateMatList, and a material
        /// listed twice maps to its last index.
        /// </summary>
        protected readonly Dictionary<SourceMaterial, int> srcmats_dict = new Dictionary<SourceMaterial, int>();
        /// <summary>
        /// Index of the highlighted sphere; SetState(Left) sets it to -1 when the highlight is
        /// removed.
        /// </summary>
        int selected_index;
        /// <summary>
        /// controller_pressed selects the pressed highlight material; from_far_away hides the knob
        /// or plus button on the highlight.
        /// </summary>
        bool controller_pressed, from_far_away;
        /// <summary>
        /// Instances of the two marker prefabs, null while not shown.
        /// </summary>
        Transform sphere_current, sphere_highlight;
        /// <summary>
        /// started is set in Start, and layout and refresh return early before it; update_pending
        /// records a rebuild asked for while not ready, which OnEnable performs.
        /// </summary>
        bool update_pending, started;
        /// <summary>
        /// Created on the first texture load and kept for every instance, so later texture dialogs
        /// reuse the same folder context.
        /// </summary>
        static FileOpenDialog.FolderContext texture_ctx;  // static: share statefulness

        #region dates
        // Coroutine for delaying leaving the material
        Coroutine coro_leave_again;
        /// <summary>
        /// delay_leave_again counts frames left before a far-away highlight is dropped, and -1
        /// means a direct highlight cancelled it; delay_leave_mat is the sphere index to leave.
        /// </summary>
        int delay_leave_again, delay_leave_mat;

        /// <summary>
        /// Pointer events that SetState turns into highlight, press, click or removal.
        /// </summary>
        public enum EState
        {
            Left,
            Entered,
            Pressed,
            Clicked,
        }
        /// <summary>
        /// Serializable command objects put first in each operation list; cmd names the command,
        /// and name is the material's name rather than its display name.
        /// </summary>
        [Serializable]
        public class KColorMaterial
        {
            public string name;
            /// <summary>
            /// Packed by KApplyGeometry.ColRGB; alpha travels separately.
            /// </summary>
            public uint color;
            public float alpha;
            public string cmd = "edit_color_material";
        }
        [Serializable]
        public class KRenameMaterial
        {
            public string name;
            public string new_display_name;
            public string cmd = "edit_rename_material";
        }
        [Serializable]
        public class KSetMaterialTexture
        {
            public string name;
            /// <summary>
            /// Null when the texture is being removed, as SetTextureFileName(srcmat, null) does.
            /// </summary>
            public string texture_file_name;
            public string cmd = "edit_set_material_texture";
        }
        [Serializable]
        public class KNewMaterial
        {
            /// <summary>
            /// Material to copy, or null when copying the default material.
            /// </summary>
            public string name;
            public string cmd = "edit_new_material";
        }
        [Serializable]
        public class KDeleteMaterial
        {
            public string name;

            public string cmd = "edit_delete_material";
        }
        #endregion

        #region constants
        /// <summary>
        /// Turned into the mask 1 &lt;&lt; 11 in TryPickMaterialFromRay, so the physics raycast
        /// only hits colliders on this layer.
        /// </summary>
        const int MaterialSphereLayer = 11;
        #endregion

        /// <summary>
        /// Looked up through SceneLoader on each access.
        /// </summary>
        protected static Materials materials { get { return SceneLoader.Get<Materials>(); } }
        /// <summary>
        /// Called on every UpdateMatList; its length sets how many spheres exist.
        /// </summary>
        protected abstract SourceMaterial[] PageFetchMats();
        /// <summary>
        /// Index of the current material on this page; a value outside the sphere range means no
        /// marker is shown.
        /// </summary>
        protected abstract int PageCurrentIndex();

        /// <summary>
        /// started must be set before UpdateMatList, which would otherwise only set update_pending
        /// again.
        /// </summary>
        void Start()
        {
            started = true;
            UpdateMatList();
        }

        /// <summary>
        /// On the first activation OnEnable runs before Start, so started is still false:
        /// UpdateMatList just re-marks itself pending and Start does the first build. Later
        /// activations perform a deferred rebuild, or else only refresh the marker, since the
        /// current material may have changed while hidden.
        /// </summary>
        void OnEnable()
        {
            if (update_pending)
                UpdateMatList();
            else
                UpdateCurrentMaterial();
        }

        /// <summary>
        /// Materials not on this page are ignored.
        /// </summary>
        protected void PageUpdateMat(SourceMaterial srcmat)
        {
            int index;
            if (srcmats_dict.TryGetValue(srcmat, out index))
                PageUpdateMat(index);
        }

        /// <summary>
        /// Copies color and texture to the sphere, and only marks it dirty when one of them
        /// changed.
        /// </summary>
        protected void PageUpdateMat(int index)
        {
            var ms = spheres[index];
            if (!ms)
                return;

            var srcmat = srcmats[index];
            // Only index 0 with a default material and an assigned defaultBackMat takes this path,
            // and its color is left untouched.
            if (srcmat.is_default_material && index == 0 && defaultBackMat != null)
            {
                ms.material = defaultBackMat;
                return;
            }

            var new_color = srcmat.material.color;
            var new_tex = srcmat.has_texture ? srcmat.material.mainTexture : null;
            // Example: a color of (1, 0, 0, 0.001) is shown as (0.5, 0.5, 0.5, 0.005) with no
            // texture.
            if (new_color.a < 0.005f)
            {
                new_color = new Color(0.5f, 0.5f, 0.5f, 0.005f);
                new_tex = null;
            }
            if (new_color != ms.color || new_tex != ms.materialTexture)
            {
                ms.color = new_color;
                ms.materialTexture = new_tex;
                ms.SetMaterialDirty();
            }
        }

        // This function will schedule an update of the dialog based on any new changes.
        public void UpdateMatList()
        {
            // Deferred while inactive or before Start; OnEnable runs it later.
            if (!gameObject.activeInHierarchy || !started)
            {
                update_pending = true;
                return;
            }
            update_pending = false;

            // ---------------------------------
            // When UpdateMaterials is called we will destroy prior material spheres,
            // spawn some new ones, and then update those that are still there
            srcmats = PageFetchMats();
            // Indices shift whenever the material list changes, so the lookup is rebuilt from
            // scratch.
            srcmats_dict.Clear();
            // Create our quick srcmat lookup table.
            for (int i = 0; i < srcmats.Length; i++)
                srcmats_dict[srcmats[i]] = i;

            // Spheres are removed from the end or appended with materialIndex equal to their
            // position, so surviving spheres keep their indices; for example, 5 spheres and 3
            // materials pop two. Layout runs again only when the count changed.
            if (spheres.Count != srcmats.Length)
            {
                while (spheres.Count > srcmats.Length)
                    DestroyObj(spheres.Pop().transform);
                while (spheres.Count < srcmats.Length)
                {
                    var ms = Instantiate(spherePrefab, transform);
                    ms.materialIndex = spheres.Count;
                    spheres.Add(ms);
                }
                OnRectTransformDimensionsChange();  // lay out the spheres
            }

            // Every sphere is re-synced, because the same index may now hold a different material.
            for (int i = 0; i < srcmats.Length; ++i)
                PageUpdateMat(i);

            // The marker may belong on another index after the rebuild.
            UpdateCurrentMaterial();
        }
        // T_Bucket might update the current material.  Let the dialog know.
        public void UpdateCurrentMaterial()
        {
            // Does nothing until the page is active and started; OnEnable calls it again later.
            if (!gameObject.activeInHierarchy || !started)
                return;

            var cur_index = PageCurrentIndex();
            // A page index of -1 also lands here and removes the marker.
            if (cur_index < 0 || cur_index >= spheres.Count)
            {
                // Cur material not on this page. Don't show it.
                if (sphere_current != null)
                {
                    DestroyObj(sphere_current);
                    sphere_current = null;
                }
            }
            else
            {
                // The marker becomes the first child of the sphere, then the list scrolls so the
                // sphere is visible.
                if (TryInstantiateSpherePrefab(ref sphere_current, sphereCurrentPrefab, cur_index))
                {
                    sphere_current.SetAsFirstSibling();
                    SnapToPositionToBringChildIntoView(sphere_current);
                }
            }

            // Regular grid highlight: visible in all cases except on the current material
            if (sphere_highlight != null)
            {
                // Keeps the same rule as MakeSphereHighlight: the highlight's MaterialSphere is
                // off on the current material.
                var hilite_ms = sphere_highlight.GetComponent<MaterialSphere>();
                hilite_ms.enabled = (selected_index != cur_index);
            }
        }

        /// <summary>
        /// Scrolls by moving this content's localPosition, and needs the parent to be a
        /// RectTransform. The visible band runs from top = -content y down by the viewport height,
        /// narrowed by 50 at the top and 30 at the bottom. Example: content y 200, viewport 400
        /// gives a band of -250 to -570; a child at y -700 gives dy = -130, so content y becomes
        /// 330.
        /// </summary>
        public void SnapToPositionToBringChildIntoView(Transform child)
        {
            var content = transform;
            var viewport = (RectTransform)content.parent;
            var viewrect = viewport.rect;
            var viewportpos = content.localPosition;
            float contentHeightOffset = -viewportpos.y;
            float viewHeight = viewrect.height;

            float top = contentHeightOffset;
            float bottom = top - viewHeight;

            // Add some safety
            top -= 50f;
            bottom += 30f;

            var childpos = content.InverseTransformPoint(child.position);
            float dy = 0;
            if (childpos.y > top)
                dy = childpos.y - top;  // top edge of this child is above our view; scroll down
            else if (childpos.y < bottom)
                dy = childpos.y - bottom;  // bottom edge of this child is below our view; scroll up
            else
                return;  // child is in view already
            viewportpos.y -= dy;
            content.localPosition = viewportpos;
        }

        /// <summary>
        /// Unity calls this when the rect size changes, and UpdateMatList calls it after the sphere
        /// count changes. cols = floor(width / gridMin.x), at least 1, and rows round up. Example:
        /// width 500, gridMin.x 120 and 10 spheres give 4 columns, 3 rows, and a height of 3 *
        /// gridMin.y + 2 * extraY.
        /// </summary>
        void OnRectTransformDimensionsChange()
        {
            if (!started)
                return;

            var rt = (RectTransform)transform;
            int cols = (int)(rt.rect.width / gridMin.x);
            if (cols < 1)
                cols = 1;
            int rows = (spheres.Count + cols - 1) / cols;
            float new_height = rows * gridMin.y + 2 * extraY;
            if (Mathf.Abs(rt.rect.height - new_height) >= 1)
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, new_height);

            // When fewer spheres than columns exist, each cell is gridMin.x * (n + 1) / n wide
            // instead of filling the width; example: 3 spheres with gridMin.x 100 give cells 133.3
            // wide.
            float gridX;
            if (cols <= spheres.Count || spheres.Count == 0)
            {
                gridX = rt.rect.width / cols;
            }
            else
            {
                // Make the rows look approx. centered.
                gridX = gridMin.x * (spheres.Count + 1) / spheres.Count;
            }
            float gridY = gridMin.y;

            // Fills the grid row by row at cell centers, going down from extraY and keeping each
            // sphere's z. Destroyed spheres are skipped without taking a cell.
            int i = 0, j = 0;
            foreach (var sphere in spheres)
            {
                if (!sphere)
                    continue;
                if (i >= cols) { i = 0; ++j; }
                sphere.rectTransform.localPosition = new Vector3(
                    gridX * (i + .5f), -gridY * (j + .5f) - extraY, sphere.rectTransform.localPosition.z);
                ++i;
            }

            // The highlight's label clamping depends on sphere positions, so it is rebuilt after
            // layout.
            if (sphere_highlight != null)
                MakeSphereHighlight();
        }

        // Instantiate a prefab as a child of a material sphere at index.
        // Destroys the transform and returns false if the sphere at index is destroyed.
        bool TryInstantiateSpherePrefab(ref Transform ms, Transform prefab, int index)
        {
            var ms2 = spheres[index];
            if (!ms2)
            {
                if (ms != null)
                {
                    DestroyObj(ms);
                    ms = null;
                }
                return false;
            }

            var rt = ms2.rectTransform;
            if (ms == null)
                ms = Instantiate(prefab, rt);
            else
                ms.SetParent(rt);
            ms.localPosition = Vector3.zero;
            return true;
        }

        /// <summary>
        /// GetSelectedMaterial returns the default material when nothing is selected, so index 0
        /// counts as current in that case.
        /// </summary>
        bool IsCurrent(int index)
        {
            return srcmats[index] == materials.GetSelectedMaterial();
        }

        /// <summary>
        /// The guard catches a selected_index left past the end after the list shrank.
        /// </summary>
        void MakeSphereHighlight()
        {
            if (selected_index >= spheres.Count || selected_index >= srcmats.Length)
                return;
            // -------------
            // This section activates the knob that highlights which material has been touched/is selected
            if (!TryInstantiateSpherePrefab(ref sphere_highlight, sphereHighlightPrefab, selected_index))
                return;

            // Same enable rule as in UpdateCurrentMaterial.
            sphere_highlight.GetComponent<MaterialSphere>().enabled = selected_index != PageCurrentIndex();
            // The highlighted sphere becomes the last sibling among the spheres, so it draws over
            // its neighbours.
            var deletable_parent = sphere_highlight.parent;  // new sphere may be destroyed after this
            deletable_parent.SetAsLastSibling();
            sphere_highlight.GetComponent<MaterialSphere>().material =
                controller_pressed ? sphereHighlightPressedMat :
                IsCurrent(selected_index) ? sphereHighlightCurMat : sphereHighlightMat;

            // The listeners below capture this material, so they act on the material that was
            // highlighted when they were built.
            var srcmat = srcmats[selected_index];
            Vector3 ptTmp;
            float minspx = 0;
            // Horizontal bounds of this content rect, used to clamp the knob and the label.
            float maxspx = ((RectTransform)transform).rect.width;

            // Position the knob and the text labels near each sphere, based on
            // the actual arrangement inside the panel
            var menu_anchor = (RectTransform)sphere_highlight.Find(selected_index > 0 ? "Knob" : "ButtonPlus");
            if (menu_anchor != null)
            {
                menu_anchor.gameObject.SetActive(!from_far_away);
                // Clamp the placement on the x-axis so it doesn't go outside the panel.
                ptTmp = transform.InverseTransformPoint(menu_anchor.position);
                {
                    float px = ptTmp.x;
                    if (px > maxspx)
                    {
                        ptTmp.x = maxspx;
                        menu_anchor.position = transform.TransformPoint(ptTmp);
                    }
                }

                // The knob opens the menu, the plus button duplicates the material
                var knob = menu_anchor.GetComponent<GraphicWithClick>();
                if (knob != null)
                {
                    var knob_image = menu_anchor.GetComponentInChildren<Image>();
                    knob.onPointerEnter = () => { knob_image.color = knob.color.CustomizeAlpha(1f); };
                    knob.onPointerExit = () => { knob_image.color = Color.white; };
                    knob.onPointerDown = () => { StartCoroutine(ShowMenu(srcmat)); };
                }
                else
                {
                    var button = menu_anchor.GetComponent<Button>();
                    button.onClick.RemoveAllListeners();
                    button.onClick.AddListener(() => { DuplicateMaterial(srcmat); });
                }
            }

            // ------------
            // gui text label section
            // Now that we know where it should display, lets update the text elements around the knob

            var txts = new List<Text>();
            // Gathers every Text child in reverse child order, so txts[0], which sizes and places
            // the group, is the last Text child.
            for (int i = sphere_highlight.transform.childCount - 1; i >= 0; --i)
            {
                var child = sphere_highlight.GetChild(i);
                var t = child.GetComponent<Text>();
                if (t != null)
                    txts.Add(t);
            }
            foreach (var t in txts)
                t.text = srcmat.display_name;

            // Get the width of the first Text (just to base things off after) and add padding
            const float cxMargin = 20;
            const float cyMargin = 5;
            float cx_railing = (txts[0].preferredWidth * 0.5f + cxMargin);
            float cy_railing = (txts[0].preferredHeight * 0.5f + cyMargin);

            bool nudged = true;
            // Converts that extent from the label's space to this content's local space so it
            // compares with the panel bounds.
            var extent_railing = (Vector2)transform
                .InverseTransformVector(txts[0].transform.TransformVector(new Vector3(cx_railing, cy_railing, 0)));
            ptTmp = transform.InverseTransformPoint(txts[0].transform.position);

            // A label too wide for the panel is pinned to the left edge too. Example: panel width
            // 400, extent 80 and a label center at x 50 fail 50 - 80 < 0, so x becomes 80.
            if (ptTmp.x - extent_railing.x < minspx || extent_railing.x * 2f >= maxspx - minspx)
                ptTmp.x = minspx + extent_railing.x;  // on left, clip
            else if (ptTmp.x + extent_railing.x > maxspx)
                ptTmp.x = maxspx - extent_railing.x; // on right, clip
            else
                nudged = false;

            // Lowest visible y in content space; a label whose bottom would fall below it is
            // pushed up.
            var minsp = -transform.localPosition.y - ((RectTransform)transform.parent).rect.height;
            if (ptTmp.y - extent_railing.y < minsp)
            {
                ptTmp.y = minsp + extent_railing.y;
                nudged = true;
            }

            // Every label moves by the same world offset, then any label whose local y would be
            // above 0 in the highlight's space is set back to 0.
            if (nudged)
            {
                var moveVec = transform.TransformPoint(ptTmp) - txts[0].transform.position;
                foreach (var txt in txts)
                {
                    txt.transform.position += moveVec;
                    ptTmp = txt.transform.localPosition;
                    if (ptTmp.y > 0)
                    {
                        ptTmp.y = 0;
                        txt.transform.localPosition = ptTmp;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the controller before waiting a frame, then builds the popup with each disallowed
        /// action turned off through ActionIf. Copying is always offered; rename, color and texture
        /// also need an edit connection.
        /// </summary>
        IEnumerator ShowMenu(SourceMaterial srcmat)
        {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            yield return null;

            // Figure out the legal options.
            bool conn = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
            // Default materials and materials loaded from an external file count as not editable;
            // color editing also needs no texture.
            bool active = !srcmat.is_default_material && srcmat.external_file_name == null;
            bool edit_color = active && !srcmat.has_texture;
            // The enclosing dialog supplies the menu icons.
            var dlg = GetComponentInParent<MaterialsDialog>();

            var cmds = new List<PopupMenuItem>();

            cmds.Add(new PopupMenuItem("copy material", dlg.duplicateIcon, new Color(0, .75f, 0),
                () => { DuplicateMaterial(srcmat); }));

            cmds.Add(new PopupMenuItem("delete material",
                PopupMenuItem.ActionIf(active,
                    () => { DeleteMaterial(srcmat); })));

            cmds.Add(PopupMenuItem.separator);

            cmds.Add(new PopupMenuItem("rename...",
                PopupMenuItem.ActionIf(conn && active,
                    () => { StartCoroutine(RenameSrcMat(srcmat)); })));

            cmds.Add(new PopupMenuItem("change color...", dlg.changeColorIcon, new Color(.75f, 0, 0),
                PopupMenuItem.ActionIf(conn && edit_color,
                    () => { StartCoroutine(EditColor(srcmat)); })));

            cmds.Add(new PopupMenuItem("load texture...",
                PopupMenuItem.ActionIf(conn && active,
                    () => { StartCoroutine(EditTexture(srcmat)); })));

            cmds.Add(new PopupMenuItem("remove texture",
                PopupMenuItem.ActionIf(conn && active && srcmat.has_texture,
                    () => { SetTextureFileName(srcmat, null); })));

            cmds.Add(PopupMenuItem.separator);

            cmds.Add(new PopupMenuItem("add to quick palette", dlg.quickPaletteIcon, new Color(0, 0, .75f),
                PopupMenuItem.ActionIf(active,
                    () => { TakeMaterial(srcmat, add_quick_access: true); }),
                "The quick palette is the list of\nthe 11 most recent materials shown\nabove the paint bucket in the tools."));

            PopupMenu.ShowPopup(ctrl, cmds, align_y: 0, allow_late_bind: true, parent: transform);
            GetComponentInParent<PopupDialogCanvas>().HideCursor(ctrl);
            yield break;
        }

        /// <summary>
        /// Hands the material to the paint bucket tool, and can also put it first in the quick
        /// palette.
        /// </summary>
        static void TakeMaterial(SourceMaterial srcmat, bool add_quick_access = false)
        {
            var t = ToolBase.FindTool<T_Bucket>();
            t.ActionTakeMaterial(srcmat);
            if (add_quick_access)
                materials.AddQuickAccessMaterial(srcmat);
        }

        /// <summary>
        /// Sends the rename when text is entered, with the bucket's apply_rename_material callback,
        /// then reselects the material.
        /// </summary>
        IEnumerator RenameSrcMat(SourceMaterial srcmat)
        {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            yield return null;
            TextKeypad.TextEntered on_set_text = (string new_name) =>
            {
                var ops = new List<object>
                {
                    new KRenameMaterial { name = srcmat.name, new_display_name = new_name },
                    ToolBase.FindTool<T_Bucket>().apply_rename_material,
                };
                SceneLoader.Get<NetworkConn>().ExecuteOperations(ops);
                TakeMaterial(srcmat, add_quick_access: false);
            };
            TextKeypad.OpenKeypad(ctrl, "Rename Material", srcmat.display_name, on_set_text, transform);
            GetComponentInParent<PopupDialogCanvas>().HideCursor(ctrl);
            yield break;
        }

        /// <summary>
        /// accept_color sends the edit, changing_color previews locally as the color moves, and
        /// changed_color restores the last imported color on the next OneShotEvent. The texture
        /// test runs again in accept_color because that callback runs later.
        /// </summary>
        IEnumerator EditColor(SourceMaterial srcmat)
        {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            yield return null;
            if (srcmat.has_texture)
                yield break;

            Action<Color> accept_color = (Color new_color) =>
            {
                if (srcmat.has_texture)
                    return;

                // Color is packed by ColRGB; alpha is sent separately.
                uint color = KApplyGeometry.ColRGB(new_color);
                float alpha = new_color.a;

                var ops = new List<object>
                {
                    new KColorMaterial { name = srcmat.name, color = color, alpha = alpha },
                    ToolBase.FindTool<T_Bucket>().apply_edit_material,
                };
                SceneLoader.Get<NetworkConn>().ExecuteOperations(ops);
                TakeMaterial(srcmat, add_quick_access: false);
            };
            Action<Color> changing_color = (Color new_color) =>
            {
                // Writes srcmat.color, applies it to the shared material, and refreshes this
                // page's sphere, only when the color really differs.
                if (!srcmat.has_texture && srcmat.material.color != new_color)
                {
                    srcmat.color = new_color;
                    materials.UpdateSolidColor(srcmat);  // preview
                    PageUpdateMat(srcmat);  // show preview
                }
            };
            Action changed_color = () =>
            {
                SceneLoader.OneShotEvent(() =>  // after OperationInterpreter
                {
                    if (!srcmat.has_texture)
                    {
                        // Passing false makes UpdateSolidColor restore the color from the last
                        // import before applying it.
                        materials.UpdateSolidColor(srcmat, false);  // undo preview
                        T_Bucket.UpdateMaterialInPaintBucket();  // Model updates preview
                    }
                });
            };

            string title = $"Color of '{srcmat.display_name}'";
            ColorDialog.OpenColorDialog(ctrl, title, srcmat.color,
                accept_color, changing_color, changed_color, transform);

            GetComponentInParent<PopupDialogCanvas>().HideCursor(ctrl);
            yield break;
        }

        /// <summary>
        /// A null file name removes the texture; the material is then reselected for the bucket.
        /// </summary>
        void SetTextureFileName(SourceMaterial srcmat, string file_name)
        {
            var ops = new List<object>
            {
                new KSetMaterialTexture { name = srcmat.name, texture_file_name = file_name },
                ToolBase.FindTool<T_Bucket>().apply_edit_material,
            };
            SceneLoader.Get<NetworkConn>().ExecuteOperations(ops);
            TakeMaterial(srcmat, add_quick_access: false);
        }

        IEnumerator EditTexture(SourceMaterial srcmat)
        {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            yield return null;

            Action<string> accept_file_name = (string file_name) =>
            {
                SetTextureFileName(srcmat, file_name);
            };
            // Made once and shared through the static field.
            if (texture_ctx == null)
                texture_ctx = FileOpenDialog.FolderContext.NewPictureContext();
            FileOpenDialog.OpenFileOpenDialog(ctrl, "Texture image file", accept_file_name,
                texture_ctx, transform);

            GetComponentInParent<PopupDialogCanvas>().HideCursor(ctrl);
            yield break;
        }

        /// <summary>
        /// Selection of the copy happens later, when GotMsgNewMat receives the new material's name.
        /// </summary>
        void DuplicateMaterial(SourceMaterial srcmat)
        {
            // Sending null name when copying the default material
            var ops = new List<object>
            {
                new KNewMaterial { name = srcmat.is_default_material ? null : srcmat.name },
                // Create Material Op
                ToolBase.FindTool<T_Bucket>().apply_create_material,
            };
            SceneLoader.Get<NetworkConn>().ExecuteOperations(ops);
        }

        // Turns out this is called when a new material is created
        public static void GotMsgNewMat(string name)
        {
            MaterialBaseContent mbc;
            if (!MaterialsDialog.TryGetMaterialBaseContent(out mbc))
                return;
            var srcmat = materials.GetSourceMaterialByName(name);
            if (srcmat != null)
            {
                // It's created, select it and add to quick access palette.
                TakeMaterial(srcmat, add_quick_access: true);
            }
        }

        void DeleteMaterial(SourceMaterial srcmat)
        {
            var ops = new List<object>
            {
                new KDeleteMaterial { name = srcmat.name },
                ToolBase.FindTool<T_Bucket>().apply_delete_material,
            };
            SceneLoader.Get<NetworkConn>().ExecuteOperations(ops);
        }

        /// <summary>
        /// The parameters shadow the fields, hence the this. assignments. Setting delay_leave_again
        /// to -1 ends a running _LeaveAgain without leaving; EnterTemporarilyFromAfar sets it back
        /// to 2 right after calling this.
        /// </summary>
        void DoHighlight(int selected_index, bool controller_pressed, bool from_far_away = false)
        {
            this.selected_index = selected_index;
            this.controller_pressed = controller_pressed;
            this.from_far_away = from_far_away;
            MakeSphereHighlight();
            delay_leave_again = -1;  // stop the forced delay from being set
        }

        /// <summary>
        /// An in-range material that is not current is taken; clicking the current one, or an
        /// out-of-range index, scrolls back to the marker.
        /// </summary>
        void DoClicked(int material_index)
        {
            // Click on current material to jump back to it.
            if (material_index >= 0 && material_index < srcmats.Length && !IsCurrent(material_index))
                TakeMaterial(srcmats[material_index], add_quick_access: false);
            else if (sphere_current != null)
                SnapToPositionToBringChildIntoView(sphere_current);
        }

        /// <summary>
        /// The tool change is deferred to the next OneShotEvent.
        /// </summary>
        public static void SwitchToBucketTool(Controller ctrl)
        {
            SceneLoader.OneShotEvent(() =>  // after OperationInterpreter
                SceneLoader.Get<ToolSelectionUI>().ChangeSelectedTool(ctrl, ToolBase.FindTool<T_Bucket>().GetComponent<GrayTool>()));
        }

        /// <summary>
        /// Counts down once per frame. Example: set to 2, it reaches 1 on the first frame and 0 on
        /// the second, then leaves. Each EnterTemporarilyFromAfar resets it to 2, so the highlight
        /// stays while the ray keeps hitting; a -1 from DoHighlight drops to -2 and exits without
        /// leaving.
        /// </summary>
        IEnumerator _LeaveAgain()
        {
            for (;;)
            {
                yield return null;  // give Highlight another chance
                if (--delay_leave_again <= 0)
                    break;
            }
            if (delay_leave_again == 0)  // == means not canceled
                SetState(delay_leave_mat, EState.Left);
            coro_leave_again = null;
        }

        /// <summary>
        /// Highlights again only when the highlight is missing, on another index, or not from afar,
        /// and starts the countdown coroutine only if none is running.
        /// </summary>
        public static void EnterTemporarilyFromAfar(int material_index)
        {
            MaterialBaseContent mbc;
            if (!MaterialsDialog.TryGetMaterialBaseContent(out mbc))
                return;
            if (mbc.sphere_highlight == null || mbc.selected_index != material_index || !mbc.from_far_away)
                mbc.DoHighlight(material_index, false, from_far_away: true);
            // Start a coroutine to decay it
            if (mbc.coro_leave_again == null)
                mbc.coro_leave_again = mbc.StartCoroutine(mbc._LeaveAgain());
            mbc.delay_leave_again = 2;  // number of frames to hold the effect
            mbc.delay_leave_mat = material_index;
        }

        /// <summary>
        /// A running countdown coroutine is the sign that a far-away highlight is active.
        /// </summary>
        public static void ClickOnTemporaryMaterial()
        {
            MaterialBaseContent mbc;
            if (!MaterialsDialog.TryGetMaterialBaseContent(out mbc))
                return;
            // Only do something iff it seems we're in that prior state
            if (mbc.coro_leave_again != null)
                mbc.DoClicked(mbc.delay_leave_mat);
        }

        public void SetState(int material_index, EState state)
        {
            switch (state)
            {
                case EState.Entered:
                    DoHighlight(material_index, false);
                    break;
                case EState.Pressed:
                    DoHighlight(material_index, true);
                    break;
                case EState.Clicked:
                    DoHighlight(material_index, false);
                    DoClicked(material_index);
                    SwitchToBucketTool(PopupDialogCanvas.most_recent_ctrl);
                    break;
                case EState.Left:
                    // Leaving a sphere other than the highlighted one is ignored, so a late Left
                    // for the old sphere keeps the new highlight.
                    if (sphere_highlight != null && selected_index == material_index)
                    {
                        selected_index = -1;
                        DestroyObj(sphere_highlight);
                        sphere_highlight = null;
                    }
                    break;
            }
        }

        /// <summary>
        /// Moves the object far away at once and destroys it on the next OneShotEvent; the check
        /// skips objects already destroyed.
        /// </summary>
        static void DestroyObj(Transform transform)
        {
            transform.position = new Vector3(0, 1000, 0);
            SceneLoader.OneShotEvent(() => { if (transform) Destroy(transform.gameObject); });
        }

        /// <summary>
        /// The ray arrives in the model's local space and is converted to world space. Returns
        /// false without a dialog, for a panel not faced along its forward, or for a hit outside
        /// the viewport. Returns true with index -1 when the panel is hit but no sphere is, and the
        /// distance is given in model space.
        /// </summary>
        public static bool TryPickMaterialFromRay(BaroqueUI.Controller ctrl, Ray ray, out int material_index,
            out float sphere_distance)
        {
            material_index = -1;
            sphere_distance = float.PositiveInfinity;
            MaterialBaseContent mbc;
            if (!MaterialsDialog.TryGetMaterialBaseContent(out mbc))
                return false;

            var model = SceneLoader.Get<Model>().transform;
            ray.origin = model.TransformPoint(ray.origin);
            ray.direction = model.TransformDirection(ray.direction);

            var mbc_rt = (RectTransform)mbc.GetComponentInParent<ScrollRect>().transform;

            // Make sure the panel's normal isn't basically perpendicular to our ray
            // direction; that's like trying to hit a floor by pitching the ball.
            if (Vector3.Dot(mbc_rt.forward, ray.direction) < 1e-5f)
                return false;

            var panelplane = new Plane(mbc_rt.forward, mbc_rt.position);
            float d;
            if (!panelplane.Raycast(ray, out d))
                // This is not expected to happen if the above check worked.
                return false;
            var hitpt = ray.origin + d * ray.direction;

            // The plane hit is tested against the viewport rect in the viewport's own space.
            if (!mbc_rt.rect.Contains(mbc_rt.InverseTransformPoint(hitpt)))
                return false;  // The ray hits the plane, but not the scrollrect viewport.

            var parent = mbc.GetComponentInParent<PopupDialogCanvas>();
            // Far-away scrolling is handled as soon as the ray is on the panel, before any sphere
            // test.
            PopupDialogTool.HandleScrollingFromAfar(ctrl, parent, mbc_rt.gameObject);

            RaycastHit hit;
            // Range is 10 world units, and trigger colliders are ignored.
            if (Physics.Raycast(ray, out hit, 10f, 1 << MaterialSphereLayer, QueryTriggerInteraction.Ignore))
            {
                var msphere = hit.collider.GetComponent<MaterialSphere>();
                if (msphere != null)
                {
                    material_index = msphere.materialIndex;
                    hitpt = hit.point;
                }
            }

            // Measured to the sphere hit when there is one, otherwise to the panel plane, then
            // converted back to model space.
            sphere_distance = model.InverseTransformVector(hitpt - ray.origin).magnitude;
            return true;
        }
    }

    /// <summary>
    /// Holds two pages, the home spheres and one page per skm directory, selected by a dropdown;
    /// static helpers find the open dialog and its active page.
    /// </summary>
    public class MaterialsDialog : MonoBehaviour
    {
        public MaterialSphereContent spheresContent;
        public MaterialSkmContent skmSquaresContent;
        public Dropdown choosePageDropdown;
        public Button buttonHome;
        public GameObject mainHomePanel, mainSkmPanel;
        public Sprite duplicateIcon, changeColorIcon, quickPaletteIcon;

        /// <summary>
        /// Saved content localPosition per dropdown value, restored when returning to that page.
        /// </summary>
        Vector3[] pages_saved_y = new Vector3[1];  // 1 for home, 1 for each skm page
        /// <summary>
        /// Reads local files or remote ones, depending on the network connection type.
        /// </summary>
        ISkmReader skm_reader;
        /// <summary>
        /// Dropdown value of the page shown last, used to save its scroll position.
        /// </summary>
        int prev_active_page;

        void Start()
        {
            if (SceneLoader.Get<NetworkConn>().RealLocalConnection)
                skm_reader = new LocalFilesSkmReader();
            else
                skm_reader = new RemoteSkmReader();
            mainSkmPanel.SetActive(false);

            StartCoroutine(PopulateChoosePage());
        }

        /// <summary>
        /// Shows the home page and locks the dropdown while directory names load. Option 0 is kept,
        /// and option i &gt; 0 maps to directory i - 1.
        /// </summary>
        IEnumerator PopulateChoosePage()
        {
            // Temporary dummy options
            ChoosePage(0);
            choosePageDropdown.interactable = false;

            foreach (var x in skm_reader.LoadAndWaitDirectoryNames()) yield return x;

            var options = new List<Dropdown.OptionData>();
            options.Add(choosePageDropdown.options[0]);
            foreach (var dir in skm_reader.GetSkmDirNames())
                options.Add(new Dropdown.OptionData(dir));
            choosePageDropdown.options = options;

            // Reallocated to match the option count, which discards positions saved so far.
            pages_saved_y = new Vector3[options.Count];
            choosePageDropdown.interactable = true;
        }

        public void DoClickHome() { choosePageDropdown.value = 0; }
        /// <summary>
        /// Saves the old page's position before switching and restores the new one. Switching
        /// between two skm values uses the same panel, so nothing is hidden; otherwise the old
        /// panel is moved away now and hidden next event, unless the dropdown has changed again by
        /// then.
        /// </summary>
        public void ChoosePage(int value)
        {
            if (value > 0)
            {
                skmSquaresContent.skmFiles = skm_reader.GetSkmFiles(value - 1);
                skmSquaresContent.skm_reader = skm_reader;
                skmSquaresContent.UpdateMatList();
            }

            buttonHome.interactable = (value > 0);
            var go_to_show = (value == 0) ? mainHomePanel : mainSkmPanel;
            var go_hide = (prev_active_page == 0) ? mainHomePanel : mainSkmPanel;
            // Move to another StaticPanel
            var rt = go_to_show.GetComponentInChildren<MaterialBaseContent>(true).transform;
            var prev_rt = go_hide.GetComponentInChildren<MaterialBaseContent>().transform;
            pages_saved_y[prev_active_page] = prev_rt.localPosition;
            prev_active_page = value;
            if (prev_rt != rt)
            {
                // move the old page away instantly, deactivate it next frame
                go_to_show.SetActive(true);
                prev_rt.position = new Vector3(0, 1000, 0);
                SceneLoader.OneShotEvent(() => { if (choosePageDropdown.value == value) go_hide.SetActive(false); });
            }
            rt.localPosition = pages_saved_y[value];
        }

        /// <summary>
        /// Picks the home content for dropdown value 0 and the skm content for any other value.
        /// </summary>
        public static bool TryGetMaterialBaseContent(out MaterialBaseContent mbc)
        {
            var dlg = PopupDialogsContainer.GetDialog<MaterialsDialog>();
            if (dlg == null)
            {
                mbc = null;
                return false;
            }
            else
            {
                if (dlg.choosePageDropdown.value == 0)
                    mbc = dlg.spheresContent;
                else
                    mbc = dlg.skmSquaresContent;
                return true;
            }
        }

        /// <summary>
        /// Only the home page is refreshed.
        /// </summary>
        public static void UpdateAllMaterials()
        {
            var dlg = PopupDialogsContainer.GetDialog<MaterialsDialog>();
            if (dlg != null)
                dlg.spheresContent.UpdateMatList();  // Skm page doesn't show current mat
        }

        public static void UpdateCurrentMaterial()
        {
            MaterialBaseContent mbc;
            if (TryGetMaterialBaseContent(out mbc))
                mbc.UpdateCurrentMaterial();
        }
    }
}

/*
 * Swatch graphic that draws a material preview and reports pointer hover, press and release to the
 * enclosing MaterialBaseContent by its materialIndex. MaterialSphereContent supplies the model's
 * materials as one such page, with indices matching the array it returns.
 */
using System.Collections.Generic;
using System.Linq;
using BaroqueUI;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRSketch4.Dialog;

namespace VRSketch4.Dialog {
    public class MaterialSphere : MaskableGraphic, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler {
        /// <summary>
        /// Index of this swatch within its page; while it stays at -1, pointer events are ignored.
        /// </summary>
        public int materialIndex = -1;
        public Texture materialTexture;

        protected override void UpdateGeometry() {
            var mesh = T_Bucket.GetMatSphereMesh(false);
            canvasRenderer.SetMesh(mesh);
        }

        protected override void UpdateMaterial() {
            if (IsActive()) {
                canvasRenderer.materialCount = 1;
                canvasRenderer.SetMaterial(materialForRendering, 0);
                // Falls back to the white texture when no preview texture is set.
                canvasRenderer.SetTexture((materialTexture != null) ? materialTexture : Texture2D.whiteTexture);
                canvasRenderer.SetColor(color);
            }
        }

        void SetState(MaterialBaseContent.EState state, Controller ctrl = null) {
            if (materialIndex < 0)
                return;
            // Looks up the page on each event, so the swatch follows its current parent; with no
            // page above it, the event is dropped.
            var page = GetComponentInParent<MaterialBaseContent>();
            if (page != null)
                page.SetState(materialIndex, state);
        }

        public void OnPointerEnter(PointerEventData eventData) {
            SetState(MaterialBaseContent.EState.Entered);
        }

        public void OnPointerExit(PointerEventData eventData) {
            SetState(MaterialBaseContent.EState.Left);
        }

        protected override void OnDisable() {
            // Reports Left before disabling, so the page does not keep a hovered or pressed state
            // for a swatch that is gone.
            SetState(MaterialBaseContent.EState.Left);
            base.OnDisable();
        }

        public void OnPointerDown(PointerEventData eventData) {
            SetState(MaterialBaseContent.EState.Pressed);
        }

        public void OnPointerUp(PointerEventData eventData) {
            SetState(MaterialBaseContent.EState.Clicked);
        }
    }

    public class MaterialSphereContent : MaterialBaseContent {

        protected override SourceMaterial[] PageFetchMats() {
            var srcmats = materials.GetAllModelMaterials(exclude_for_image_flag:false);
            var used = new List<SourceMaterial>();
            // Cleared and refilled on every fetch, so PageCurrentIndex matches the page returned
            // last.
            model_srcmats.Clear();
            // Skips null slots and materials flagged for_image. The kept ones are numbered
            // consecutively, so the indices refer to the returned array, not to srcmats.
            for (int i = 0; i < srcmats.Length; i++) {
                if (srcmats[i] == null)
                    continue;
                if (srcmats[i].for_image)
                    continue;
                model_srcmats[srcmats[i]] = used.Count;
                used.Add(srcmats[i]);
            }
            return used.ToArray();
        }

        readonly Dictionary<SourceMaterial, int> model_srcmats = new Dictionary<SourceMaterial, int>();
        protected override int PageCurrentIndex() {
            var mat = materials.GetSelectedMaterial();
            if (!model_srcmats.TryGetValue(mat, out int index))
                return -1;
            return index;
        }

    }
}

// Plain stand-in for the Unity engine: UI graphics hold their state; geometry and material updates run at once.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        static Material defaultMat;
        Material m_Material;
        Color m_Color = Color.white;
        CanvasRenderer m_Renderer;

        public static Material defaultGraphicMaterial => defaultMat ??= new Material(Shader.Find("UI/Default"));
        public virtual Material material { get => m_Material ?? defaultGraphicMaterial; set { m_Material = value; SetMaterialDirty(); } }
        public virtual Material materialForRendering => material;
        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;     // false: the pointer goes through it
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => m_Renderer ??= GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetVerticesDirty() { if (IsActive()) UpdateGeometry(); }
        public virtual void SetMaterialDirty() { if (IsActive()) UpdateMaterial(); }
        /// <summary>
        /// Builds no mesh here, where Unity fills the CanvasRenderer's mesh through OnPopulateMesh.
        /// </summary>
        protected virtual void UpdateGeometry() { }
        protected virtual void UpdateMaterial()
        {
            if (!IsActive()) return;
            canvasRenderer.materialCount = 1;
            canvasRenderer.SetMaterial(materialForRendering, 0);
            canvasRenderer.SetColor(color);
        }
        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;
        public Texture texture { get => m_Texture; set { m_Texture = value; SetMaterialDirty(); } }
    }

    public class Text : MaskableGraphic
    {
        string m_Text = "";
        public Font m_Font;
        public int fontSize = 14;
        public float lineSpacing = 1f;
        public bool supportRichText = true;

        public virtual string text { get => m_Text; set { if (m_Text != (value ?? "")) { m_Text = value ?? ""; SetVerticesDirty(); } } }
        /// <summary>
        /// A missing font reads as the stub's Arial default, unlike Unity, which returns null.
        /// </summary>
        public Font font { get => m_Font ?? Font.Default; set => m_Font = value; }
        public float preferredWidth => TextGenerator.PreferredWidth(m_Text, supportRichText, fontSize);
        public float preferredHeight => TextGenerator.PreferredHeight(m_Text, supportRichText, fontSize, lineSpacing, rectTransform != null ? rectTransform.rect.width : 0);

        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
            { font = font, fontSize = fontSize, lineSpacing = lineSpacing, richText = supportRichText, generationExtents = extents };
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    // The materials of the SketchUp model, the default material (front and back), the material
    // selected for the paint bucket and the quick palette.  SketchUp sends (see QCommand.cs):
    //   {"cmd":"materials","names":[name, ...]}   the model's materials; index i is material i
    //   {"cmd":"material","id":i,"name":name,"names":[display name, texture file or ""],
    //    "v":[color 0xBBGGRR, alpha, texture width, texture height (inches), flags]}
    //       one material's details (flags: 1 textured, 2 material of an image); id -1 is the
    //       default material (its color only)
    //   {"cmd":"texture","id":i,"name":name,"rawlength":n} + the PNG or JPEG image
    public class Materials : MonoBehaviour
    {
        public const int QUICK_ACCESS_COUNT = 11;

        // shaders of the model's materials: opaque with or without shadows, and transparent
        public Shader shadowedShader, unshadowedShader, transparentShader;
        public Shader panoramicShader;
        public Material skyboxNoCloudsMat;
        public Color defaultColor = Color.white;
        public float darkerBackFactor = 0.75f;

        SourceMaterial default_material, default_back_material;
        readonly List<SourceMaterial> model_materials = new List<SourceMaterial>();
        readonly Dictionary<SourceMaterial, Color> imported_colors = new Dictionary<SourceMaterial, Color>();
        readonly List<SourceMaterial> quick_access = new List<SourceMaterial>();
        SourceMaterial selected;
        SourceUV selected_source_uv;

        // The texture coordinates of a face side, to paint other faces with the same placement.
        public class SourceUV
        {
            public readonly FaceDefinition fdef;
            readonly SourceMaterial srcmat;
            readonly GeomGroup.ComputeUV compute_uv;

            public SourceUV(FaceDefinition face, bool on_front, GroupGeometry ggeom)
            {
                fdef = face;
                srcmat = on_front ? face.mat1 : face.mat2;
                compute_uv = GeomGroup.MakeUVComputerTex(face, on_front ? face.uv1 : face.uv2, ggeom);
            }

            public bool Active() => compute_uv != null;

            // the texture position of a point of the face's plane, in texture tiles
            public Vector2 GetUV(Vector3 point)
            {
                Vector3 uvq = compute_uv(point, point);
                var uv = Mathf.Abs(uvq.z) > 1e-9f ? new Vector2(uvq.x / uvq.z, uvq.y / uvq.z) : new Vector2(uvq.x, uvq.y);
                if (srcmat != null && srcmat.width_meters > 0 && srcmat.height_meters > 0)
                    uv = new Vector2(uv.x * (float)(QCommand.INCH / srcmat.width_meters),
                                     uv.y * (float)(QCommand.INCH / srcmat.height_meters));
                return uv;
            }
        }

        void Awake()
        {
            default_material = new SourceMaterial { name = null, display_name = "Default", is_default_material = true };
            default_back_material = new SourceMaterial { name = null, display_name = "Default (back)", is_default_material = true };
            ResetDefaultMaterials();
        }

        void ResetDefaultMaterials()
        {
            default_material.color = defaultColor;
            default_material.material = NewModelMaterial(defaultColor, null);
            default_back_material.material = NewModelMaterial(defaultColor, null);
            AdjustDefaultMaterialColors();
        }

        Shader ShaderFor(Color color)
        {
            Shader shader = color.a < 0.999f ? transparentShader :
                            Dialog.SettingsOptions.ShadowsAreEnabled() ? shadowedShader : unshadowedShader;
            return shader != null ? shader : Shader.Find("Standard");
        }

        // A material of the model, with the shader for the display quality and transparency.
        public Material NewModelMaterial(Color color, Texture texture)
        {
            var mat = new Material(ShaderFor(color)) { color = color };
            if (texture != null)
                mat.mainTexture = texture;
            return mat;
        }

        // Applies srcmat.color to its material (a textured material keeps a white tint).
        void ApplyColor(SourceMaterial srcmat)
        {
            if (srcmat.material == null)
                srcmat.material = NewModelMaterial(srcmat.color, null);
            Color c = srcmat.has_texture ? new Color(1, 1, 1, srcmat.color.a) : srcmat.color;
            srcmat.material.shader = ShaderFor(c);
            srcmat.material.color = c;
            srcmat._material_for_pointer = null;
        }

        public void ClearMaterials()
        {
            model_materials.Clear();
            imported_colors.Clear();
            quick_access.Clear();
            selected = null;
            selected_source_uv = null;
            ResetDefaultMaterials();
        }

        // The model's materials by index, from "materials"; those of the same name are kept.
        public void SetNames(string[] names)
        {
            var old = new Dictionary<string, SourceMaterial>();
            foreach (var srcmat in model_materials)
                if (srcmat.name != null)
                    old[srcmat.name] = srcmat;
            model_materials.Clear();
            foreach (string name in names ?? new string[0])
            {
                if (!old.Remove(name ?? "", out SourceMaterial srcmat))
                {
                    srcmat = new SourceMaterial { name = name, display_name = name ?? "" };
                    srcmat.material = NewModelMaterial(srcmat.color, null);
                }
                model_materials.Add(srcmat);
            }
            foreach (var gone in old.Values)
            {
                imported_colors.Remove(gone);
                quick_access.Remove(gone);
                if (selected == gone)
                    SetSelectedMaterial(null, null);
            }
        }

        SourceMaterial FindMaterial(QCommand command)
        {
            if (command.id == -1)
                return default_material;
            if (command.id >= 0 && command.id < model_materials.Count &&
                    (command.name == null || model_materials[command.id].name == command.name))
                return model_materials[command.id];
            return GetSourceMaterialByName(command.name);
        }

        public void ImportMaterial(QCommand command)
        {
            SourceMaterial srcmat = FindMaterial(command);
            double[] v = command.v;
            if (srcmat == null || v == null || v.Length < 2)
            {
                Debug.LogWarning("material: unknown material or no color: " + command.name);
                return;
            }
            Color color = QCommand.ColRGB((uint)v[0]);
            color.a = (float)v[1];
            srcmat.color = color;
            imported_colors[srcmat] = color;
            if (srcmat.is_default_material)
            {
                ApplyColor(srcmat);
                AdjustDefaultMaterialColors();
                return;
            }
            string[] names = command.names ?? new string[0];
            srcmat.display_name = names.Length > 0 ? names[0] : (command.name ?? "");
            if (v.Length >= 4)
            {
                srcmat.width_meters = (float)(v[2] * QCommand.INCH);
                srcmat.height_meters = (float)(v[3] * QCommand.INCH);
            }
            int flags = v.Length >= 5 ? (int)v[4] : 0;
            srcmat.has_texture = (flags & 1) != 0;
            srcmat.for_image = (flags & 2) != 0;
            if (!srcmat.has_texture && srcmat.material != null)
                srcmat.material.mainTexture = null;
            ApplyColor(srcmat);
            Dialog.MaterialsDialog.UpdateAllMaterials();
        }

        public void ImportTexture(QCommand command)
        {
            SourceMaterial srcmat = FindMaterial(command);
            var tex = new Texture2D(2, 2);
            if (srcmat == null || command._rawdata == null || !tex.LoadImage(command._rawdata))
            {
                Debug.LogWarning("texture: unknown material or bad image: " + command.name);
                return;
            }
            tex.name = srcmat.name;
            tex.wrapMode = TextureWrapMode.Repeat;
            srcmat.has_texture = true;
            ApplyColor(srcmat);
            srcmat.material.mainTexture = tex;
            Dialog.MaterialsDialog.UpdateAllMaterials();
        }

        // A material that is not in the model, e.g. from a material library file; painting with it
        // makes SketchUp import it from 'external_file_name'.
        public SourceMaterial BuildTemporaryMaterialFromTexture(string display_name, string external_file_name,
                                                                Material material)
        {
            return new SourceMaterial
            {
                name = display_name,
                display_name = display_name,
                external_file_name = external_file_name,
                material = material,
                has_texture = true,
            };
        }

        public SourceMaterial GetDefaultMaterial()
        {
            return default_material;
        }

        // The material of a face's back side: the default one has its own (see SettingsOptions).
        public SourceMaterial GetBackMaterial(SourceMaterial srcmat)
        {
            return srcmat == default_material ? default_back_material : srcmat;
        }

        public void AdjustDefaultMaterialColors()
        {
            Color front = default_material.color;
            Color back;
            switch (Dialog.SettingsOptions.GetDefaultBackFaceOption())
            {
                case Dialog.SettingsOptions.DefaultBackFaceMat.SameAsFront:
                    back = front;
                    break;
                case Dialog.SettingsOptions.DefaultBackFaceMat.Hidden:
                    back = new Color(front.r, front.g, front.b, 0f);
                    break;
                default:
                    back = front * darkerBackFactor;
                    back.a = front.a;
                    break;
            }
            default_back_material.color = back;
            ApplyColor(default_material);
            ApplyColor(default_back_material);
        }

        public void AdjustShadersForQuality()
        {
            foreach (var srcmat in AllMaterials())
                if (srcmat.material != null)
                    srcmat.material.shader = ShaderFor(srcmat.material.color);
        }

        IEnumerable<SourceMaterial> AllMaterials()
        {
            yield return default_material;
            yield return default_back_material;
            foreach (var srcmat in model_materials)
                yield return srcmat;
        }

        // [0] is the default material, [i + 1] the material of index i (null if excluded).
        public SourceMaterial[] GetAllModelMaterials(bool exclude_for_image_flag)
        {
            var result = new SourceMaterial[model_materials.Count + 1];
            result[0] = default_material;
            for (int i = 0; i < model_materials.Count; i++)
                if (!(exclude_for_image_flag && model_materials[i].for_image))
                    result[i + 1] = model_materials[i];
            return result;
        }

        public SourceMaterial GetSourceMaterialByName(string name)
        {
            if (name == null)
                return null;
            foreach (var srcmat in model_materials)
                if (srcmat.name == name)
                    return srcmat;
            return null;
        }

        // The color of 'srcmat' on its material: srcmat.color as a preview, or else back to the
        // color that SketchUp gave.
        public void UpdateSolidColor(SourceMaterial srcmat, bool preview = true)
        {
            if (!preview && imported_colors.TryGetValue(srcmat, out Color color))
                srcmat.color = color;
            ApplyColor(srcmat);
        }

        public SourceMaterial GetSelectedMaterial()
        {
            return selected ?? default_material;
        }

        // the index in SketchUp's list, -1 for the default material
        public int GetSelectedMaterialIndex()
        {
            return selected == null ? -1 : model_materials.IndexOf(selected);
        }

        public SourceUV GetSelectedMaterialSourceUV()
        {
            return selected_source_uv;
        }

        public void SetSelectedMaterial(SourceMaterial srcmat, SourceUV source_uv)
        {
            selected = srcmat == default_material ? null : srcmat;
            selected_source_uv = source_uv;
            Dialog.MaterialsDialog.UpdateCurrentMaterial();
        }

        // SketchUp selected the material 'name' (also after importing a library material that was
        // selected here: the library page then keeps showing that one as current).
        public bool TryReplaceMaterialByName(string name)
        {
            SourceMaterial srcmat = GetSourceMaterialByName(name);
            if (srcmat == null)
                return false;
            SourceMaterial previous = GetSelectedMaterial();
            SetSelectedMaterial(srcmat, null);
            if (previous.external_file_name != null && previous != srcmat)
                Dialog.MaterialSkmContent.SkmMaterialStillSelected(srcmat, previous);
            T_Bucket.UpdateMaterialInPaintBucket();
            return true;
        }

        public void AddQuickAccessMaterial(SourceMaterial srcmat)
        {
            if (srcmat == null || srcmat.is_default_material || srcmat.for_image)
                return;
            quick_access.Remove(srcmat);
            quick_access.Insert(0, srcmat);
            if (quick_access.Count > QUICK_ACCESS_COUNT)
                quick_access.RemoveRange(QUICK_ACCESS_COUNT, quick_access.Count - QUICK_ACCESS_COUNT);
        }

        // The quick palette: the materials added to it, most recent first, then the model's most
        // used materials, up to QUICK_ACCESS_COUNT.
        public List<SourceMaterial> GetQuickAccessMaterials()
        {
            var result = new List<SourceMaterial>(quick_access);
            var most_used = model_materials.FindAll(m => !m.for_image && m.usage_count > 0 && !result.Contains(m));
            most_used.Sort((a, b) => b.usage_count.CompareTo(a.usage_count));
            foreach (var srcmat in most_used)
            {
                if (result.Count >= QUICK_ACCESS_COUNT)
                    break;
                result.Add(srcmat);
            }
            return result;
        }
    }
}

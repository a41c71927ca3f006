using UnityEngine;

namespace VRSketch4
{
    // A material of the SketchUp model (or a temporary one from a texture file), with the Unity
    // material that renders it.  Made and updated by Materials.
    public class SourceMaterial
    {
        public string name;                    // SketchUp's name, the key in the messages
        public string display_name = "";
        public Material material;
        public Color color = Color.white;      // SketchUp's color, alpha included
        public bool has_texture;
        public bool is_default_material;
        public bool for_image;                 // the material of an image entity
        public string external_file_name;      // the texture's file, if it is not inside the model
        public float width_meters, height_meters;    // size of the texture (or image)
        public int usage_count;                // faces and instances of the model using it
        public Material _material_for_pointer; // cache of T_Bucket
    }
}

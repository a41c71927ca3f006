using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    // Copies of a base material in various colors, made once per color.
    public class MaterialCache
    {
        readonly Material base_material;
        readonly string color_property;
        readonly Dictionary<Color, Material> cache = new Dictionary<Color, Material>();

        // 'color_property': the color that changes; null for the main color ("_Color").
        public MaterialCache(Material base_material, string color_property)
        {
            this.base_material = base_material;
            this.color_property = color_property ?? "_Color";
        }

        public Material Get(Color color)
        {
            if (!cache.TryGetValue(color, out Material mat) || mat == null)
            {
                mat = new Material(base_material);
                mat.SetColor(color_property, color);
                cache[color] = mat;
            }
            return mat;
        }
    }
}

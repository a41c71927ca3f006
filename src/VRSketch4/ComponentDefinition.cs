using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    // The content of one SketchUp component definition (or group), as received: faces and edges,
    // sub-instances by entity id, text notes; and the groups that currently render it.
    // cdef_id is null for the private definition of an image.
    public class ComponentDefinition
    {
        public int? cdef_id;
        public string cdef_name;
        public ComponentDefinitionReadyFlag _build_flag;
        public bool always_facing_camera;
        public bool is_component_instance;
        public bool is_image;

        public List<FaceEdgeDefinition> face_edge_definitions;
        public object face_edge_definitions_version;    // a new object at each change of the list
        public Dictionary<int, GroupDefinition> subgroups;
        public List<TextDefinition> text_definitions;
        public readonly List<GroupGeometry> rendered_groups = new List<GroupGeometry>();

        // caches of Geometry.ReadAccess.ComputeBounds: with the subgroups, and of this level only
        public Bounds? _bounds;
        public Bounds? _this_level_bounds;
        // the bounds that SketchUp estimated for the whole definition, if sent
        public Bounds? external_cdef_bounds;

        public void ClearGlobalBounds()
        {
            _bounds = null;
        }

        public void ClearThisLevelBounds()
        {
            _bounds = null;
            _this_level_bounds = null;
        }

        public void SetExternalCDefBounds(Vector3d[] bounds_estimate)
        {
            if (bounds_estimate == null || bounds_estimate.Length == 0)
                return;
            var builder = new BoundsBuilder();
            foreach (Vector3d p in bounds_estimate)
                builder.Add(p);
            external_cdef_bounds = builder.GetBounds();
        }

        // a size of the definition, 0 if not known yet
        public float BoundsSizeEstimate()
        {
            Bounds? b = external_cdef_bounds ?? _bounds ?? _this_level_bounds;
            return b.HasValue ? b.Value.size.magnitude : 0f;
        }
    }
}

using System.Collections.Generic;

namespace VRSketch4
{
    // What a component definition is made of: faces and stand-alone edges, in the coordinates of
    // the definition.  entity_id is the SketchUp entity, or 0 once it is replaced or for a temporary one.
    public abstract class FaceEdgeDefinition
    {
        public int entity_id;

        public abstract IEnumerable<Vector3d> EnumVertices();
        public abstract IEnumerable<SymEdge> EnumEdges();

        // moves the geometry by 'transform' in place; 'tr_inverse' is its inverse
        public abstract void TransformFaceEdge(ref Matrix4x4d transform, ref Matrix4x4d tr_inverse);

        public void AddBounds(ref BoundsBuilder bbox)
        {
            foreach (Vector3d v in EnumVertices())
                bbox.Add(v);
        }
    }
}

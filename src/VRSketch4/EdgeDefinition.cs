using System.Collections.Generic;

namespace VRSketch4
{
    // A visible edge that is not drawn as part of a face.
    public class EdgeDefinition : FaceEdgeDefinition
    {
        public Vector3d v1, v2;

        public EdgeDefinition(int entity_id, Vector3d v1, Vector3d v2)
        {
            this.entity_id = entity_id;
            this.v1 = v1;
            this.v2 = v2;
        }

        public override IEnumerable<Vector3d> EnumVertices()
        {
            yield return v1;
            yield return v2;
        }

        public override IEnumerable<SymEdge> EnumEdges()
        {
            yield return new SymEdge(v1, v2);
        }

        public override void TransformFaceEdge(ref Matrix4x4d transform, ref Matrix4x4d tr_inverse)
        {
            v1 = transform.MultiplyPoint(v1);
            v2 = transform.MultiplyPoint(v2);
        }
    }

    // An edge that is one segment of a SketchUp curve (arc, circle, ...).
    public class EdgeCurveDefinition : EdgeDefinition
    {
        public EdgeCurveDefinition(int entity_id, Vector3d v1, Vector3d v2) : base(entity_id, v1, v2)
        {
        }
    }
}

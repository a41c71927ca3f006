using System;

namespace VRSketch4
{
    // An edge between two points, the same whichever way round: SymEdge(a, b) equals SymEdge(b, a).
    public struct SymEdge : IEquatable<SymEdge>
    {
        public Vector3d v1, v2;

        public SymEdge(Vector3d v1, Vector3d v2)
        {
            this.v1 = v1;
            this.v2 = v2;
        }

        public bool Equals(SymEdge other) => (v1 == other.v1 && v2 == other.v2) || (v1 == other.v2 && v2 == other.v1);
        public override bool Equals(object obj) => obj is SymEdge && Equals((SymEdge)obj);
        public override int GetHashCode() => v1.GetHashCode() ^ v2.GetHashCode();
    }
}

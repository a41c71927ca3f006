using UnityEngine;

namespace BVH
{
    // Axis-aligned box, inclusive on all sides.
    public struct BBox
    {
        public Vector3 min, max;

        public BBox(Vector3 min, Vector3 max)
        {
            this.min = min;
            this.max = max;
        }

        public bool Contains(Vector3 point)
        {
            return min.x <= point.x && point.x <= max.x &&
                   min.y <= point.y && point.y <= max.y &&
                   min.z <= point.z && point.z <= max.z;
        }

        public bool Contains(BBox other)
        {
            return min.x <= other.min.x && other.max.x <= max.x &&
                   min.y <= other.min.y && other.max.y <= max.y &&
                   min.z <= other.min.z && other.max.z <= max.z;
        }

        public bool Touches(BBox other)
        {
            return min.x <= other.max.x && other.min.x <= max.x &&
                   min.y <= other.max.y && other.min.y <= max.y &&
                   min.z <= other.max.z && other.min.z <= max.z;
        }

        internal static BBox Union(BBox a, BBox b)
        {
            return new BBox(Vector3.Min(a.min, b.min), Vector3.Max(a.max, b.max));
        }

        // Sum of the edge lengths, the insertion cost: unlike the surface area it
        // stays meaningful for the flat boxes of faces and the thin boxes of edges.
        internal float Margin()
        {
            Vector3 size = max - min;
            return size.x + size.y + size.z;
        }

        public static implicit operator Bounds(BBox bbox)
        {
            return new Bounds((bbox.min + bbox.max) * 0.5f, bbox.max - bbox.min);
        }
    }

    public struct BBoxBuilder
    {
        Vector3 min, max;
        bool any_point;

        public void Add(Vector3 point)
        {
            if (any_point)
            {
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }
            else
            {
                min = max = point;
                any_point = true;
            }
        }

        // With no point added the box is inverted (min > max): it touches nothing
        // and disappears in unions.
        public BBox GetBBox()
        {
            if (!any_point)
            {
                float inf = float.PositiveInfinity;
                return new BBox(new Vector3(inf, inf, inf), new Vector3(-inf, -inf, -inf));
            }
            return new BBox(min, max);
        }

        public BBox GetBBox(Vector3 margin)
        {
            BBox bbox = GetBBox();
            return new BBox(bbox.min - margin, bbox.max + margin);
        }
    }
}

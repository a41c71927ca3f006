namespace BVH
{
    // The objects stored in a BVH derive from this class; the tree's own inner
    // nodes are BVHNode.  An object can be in one BVH at a time.
    public abstract class BVHNodeBase
    {
        public BBox bbox;       // a field: callers pass it by ref
        internal BVHNode bvh_parent;
    }

    public sealed class BVHNode : BVHNodeBase
    {
        internal BVHNodeBase child1, child2;
        internal int height;    // objects have height 0

        internal BVHNode(BVHNodeBase child1, BVHNodeBase child2)
        {
            SetChildren(child1, child2);
        }

        internal void SetChildren(BVHNodeBase child1, BVHNodeBase child2)
        {
            this.child1 = child1;
            this.child2 = child2;
            child1.bvh_parent = this;
            child2.bvh_parent = this;
            Refit();
        }

        internal void Refit()
        {
            bbox = BBox.Union(child1.bbox, child2.bbox);
            height = 1 + System.Math.Max(HeightOf(child1), HeightOf(child2));
        }

        internal void ReplaceChild(BVHNodeBase old_child, BVHNodeBase new_child)
        {
            if (child1 == old_child)
                child1 = new_child;
            else
                child2 = new_child;
            new_child.bvh_parent = this;
        }

        internal static int HeightOf(BVHNodeBase node)
        {
            BVHNode inner = node as BVHNode;
            return inner == null ? 0 : inner.height;
        }
    }
}

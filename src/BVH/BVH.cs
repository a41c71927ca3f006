using System;
using System.Collections.Generic;
using UnityEngine;

namespace BVH
{
    // Bounding-volume hierarchy over BVHNodeBase objects: a binary tree of BVHNode
    // whose leaves are the objects.  Insertion picks the sibling by the growth of
    // the boxes (as in Box2D's dynamic tree) and AVL-like rotations keep it
    // balanced.  Queries only read the tree, so several threads may query at once.
    public class BVH
    {
        // For an object: its distance to the query, kept only if it is below
        // current_distance_max (the best distance so far); +infinity skips it.
        // For an inner BVHNode: a lower bound of the distances of the objects
        // inside; +infinity skips the whole subtree.
        public delegate float DistanceToNode(BVHNodeBase node_base, float current_distance_max);
        // Called on inner nodes and on objects; true enters an inner node.
        public delegate bool SelectNode(BVHNodeBase node_base);
        // The same, and null stops the whole enumeration.
        public delegate bool? SelectNodeInterruptible(BVHNodeBase node_base);

        BVHNodeBase root;

        public BBox? GetBounds()
        {
            if (root == null)
                return null;
            return root.bbox;
        }

        public void AddObject(BVHNodeBase obj)
        {
            if (obj == null || IsInTree(obj))
                return;
            InsertSubtree(obj);
        }

        public void RemoveObject(BVHNodeBase obj)
        {
            if (obj == null || !IsInTree(obj))
                return;
            BVHNode parent = obj.bvh_parent;
            obj.bvh_parent = null;
            if (parent == null)
            {
                root = null;
                return;
            }
            BVHNodeBase sibling = parent.child1 == obj ? parent.child2 : parent.child1;
            BVHNode grand_parent = parent.bvh_parent;
            parent.bvh_parent = null;
            if (grand_parent == null)
            {
                root = sibling;
                sibling.bvh_parent = null;
            }
            else
            {
                grand_parent.ReplaceChild(parent, sibling);
                FixUpwards(grand_parent);
            }
        }

        // Best-first branch and bound: returns the object of smallest distance below
        // distance_max, or null.
        public BVHNodeBase Locate(float distance_max, DistanceToNode distance_to_node)
        {
            if (root == null)
                return null;
            BVHNodeBase best = null;
            float best_distance = distance_max;
            var queue = new PriorityQueue<BVHNode, float>();

            void Visit(BVHNodeBase node)
            {
                float distance = distance_to_node(node, best_distance);
                if (!(distance < best_distance))     // also drops NaN
                    return;
                BVHNode inner = node as BVHNode;
                if (inner != null)
                    queue.Enqueue(inner, distance);
                else
                {
                    best = node;
                    best_distance = distance;
                }
            }

            Visit(root);
            while (queue.TryDequeue(out BVHNode inner, out float lower_bound))
            {
                if (!(lower_bound < best_distance))
                    break;      // nothing left in the queue can do better
                Visit(inner.child1);
                Visit(inner.child2);
            }
            return best;
        }

        // Depth-first enumeration of the nodes that the predicate enters.
        public void LocateSelect(SelectNode select)
        {
            LocateSelect(new SelectNodeInterruptible(node_base => select(node_base)));
        }

        public void LocateSelect(SelectNodeInterruptible select)
        {
            if (root == null)
                return;
            var stack = new Stack<BVHNodeBase>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                BVHNodeBase node = stack.Pop();
                bool? enter = select(node);
                if (enter == null)
                    return;
                BVHNode inner = node as BVHNode;
                if (enter.Value && inner != null)
                {
                    stack.Push(inner.child2);
                    stack.Push(inner.child1);
                }
            }
        }

        bool IsInTree(BVHNodeBase obj)
        {
            BVHNodeBase top = obj;
            while (top.bvh_parent != null)
                top = top.bvh_parent;
            return top == root;
        }

        // Inserts an object, or a whole subtree built by ObjectsAdder.
        void InsertSubtree(BVHNodeBase leaf)
        {
            leaf.bvh_parent = null;
            if (root == null)
            {
                root = leaf;
                return;
            }
            BBox leaf_bbox = leaf.bbox;
            BVHNodeBase sibling = root;
            BVHNode inner;
            while ((inner = sibling as BVHNode) != null)
            {
                // a new parent here costs the combined box; going down costs the
                // growth of this box plus the cost in the child entered
                float combined = BBox.Union(inner.bbox, leaf_bbox).Margin();
                float cost_here = 2f * combined;
                float inherited = 2f * (combined - inner.bbox.Margin());
                float cost1 = DescentCost(inner.child1, leaf_bbox) + inherited;
                float cost2 = DescentCost(inner.child2, leaf_bbox) + inherited;
                if (cost_here <= cost1 && cost_here <= cost2)
                    break;
                sibling = cost1 <= cost2 ? inner.child1 : inner.child2;
            }
            BVHNode old_parent = sibling.bvh_parent;
            BVHNode new_parent = new BVHNode(sibling, leaf);
            if (old_parent == null)
                root = new_parent;
            else
                old_parent.ReplaceChild(sibling, new_parent);
            FixUpwards(old_parent);
        }

        static float DescentCost(BVHNodeBase child, BBox leaf_bbox)
        {
            float combined = BBox.Union(child.bbox, leaf_bbox).Margin();
            return child is BVHNode ? combined - child.bbox.Margin() : combined;
        }

        void FixUpwards(BVHNode node)
        {
            while (node != null)
                node = Balance(node).bvh_parent;
        }

        // Refits 'a'; if one child is more than one level taller than the other,
        // rotates that child up into a's place.  Returns the node now in a's place.
        BVHNode Balance(BVHNode a)
        {
            int balance = BVHNode.HeightOf(a.child2) - BVHNode.HeightOf(a.child1);
            if (balance > 1)
                return RotateUp(a, (BVHNode)a.child2, a.child1);
            if (balance < -1)
                return RotateUp(a, (BVHNode)a.child1, a.child2);
            a.Refit();
            return a;
        }

        BVHNode RotateUp(BVHNode a, BVHNode up, BVHNodeBase other)
        {
            BVHNode a_parent = a.bvh_parent;
            if (a_parent == null)
            {
                root = up;
                up.bvh_parent = null;
            }
            else
                a_parent.ReplaceChild(a, up);

            // 'up' keeps its taller child, 'a' takes the other one
            BVHNodeBase taller = up.child1, lower = up.child2;
            if (BVHNode.HeightOf(lower) > BVHNode.HeightOf(taller))
            {
                taller = up.child2;
                lower = up.child1;
            }
            a.SetChildren(other, lower);
            up.SetChildren(a, taller);
            return up;
        }

        // Bulk adding: each AddObjects call builds its objects into a subtree by
        // median splits, then inserts the subtree into the tree as one piece.
        public class ObjectsAdder
        {
            readonly BVH bvh;
            readonly List<BVHNodeBase> objects = new List<BVHNodeBase>();
            static readonly IComparer<BVHNodeBase>[] center_comparers = new IComparer<BVHNodeBase>[]
            {
                Comparer<BVHNodeBase>.Create((a, b) => Center(a, 0).CompareTo(Center(b, 0))),
                Comparer<BVHNodeBase>.Create((a, b) => Center(a, 1).CompareTo(Center(b, 1))),
                Comparer<BVHNodeBase>.Create((a, b) => Center(a, 2).CompareTo(Center(b, 2))),
            };

            public ObjectsAdder(BVH bvh)
            {
                this.bvh = bvh;
            }

            // Adds get_object(0) ... get_object(count - 1); null results are skipped.
            public void AddObjects(int count, Func<int, BVHNodeBase> get_object)
            {
                objects.Clear();
                for (int i = 0; i < count; i++)
                {
                    BVHNodeBase obj = get_object(i);
                    if (obj != null && !bvh.IsInTree(obj))
                        objects.Add(obj);
                }
                if (objects.Count > 0)
                    bvh.InsertSubtree(Build(0, objects.Count));
                objects.Clear();
            }

            BVHNodeBase Build(int start, int count)
            {
                if (count == 1)
                    return objects[start];

                // split at the median of the box centers, along their widest spread
                Vector3 lo = new Vector3(Center(objects[start], 0), Center(objects[start], 1), Center(objects[start], 2));
                Vector3 hi = lo;
                for (int i = start + 1; i < start + count; i++)
                {
                    var center = new Vector3(Center(objects[i], 0), Center(objects[i], 1), Center(objects[i], 2));
                    lo = Vector3.Min(lo, center);
                    hi = Vector3.Max(hi, center);
                }
                Vector3 spread = hi - lo;
                int axis = spread.x >= spread.y && spread.x >= spread.z ? 0 : spread.y >= spread.z ? 1 : 2;
                objects.Sort(start, count, center_comparers[axis]);

                int half = count / 2;
                return new BVHNode(Build(start, half), Build(start + half, count - half));
            }

            // twice the center of the box: only compared
            static float Center(BVHNodeBase node, int axis)
            {
                switch (axis)
                {
                    case 0: return node.bbox.min.x + node.bbox.max.x;
                    case 1: return node.bbox.min.y + node.bbox.max.y;
                    default: return node.bbox.min.z + node.bbox.max.z;
                }
            }
        }
    }
}

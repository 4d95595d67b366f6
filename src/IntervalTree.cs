using System;
using System.Collections.Generic;

namespace torneTec.Visualization.Layouter
{
    /// <summary>
    /// Structure that hold two integer values, minimum and maximum refer to start and end of interval.
    /// </summary>
    public sealed class Interval : IInterval
    {
        #region Constructor

        /// <summary>
        /// Instantiation.
        /// </summary>
        /// <param name="x0">Interval start.</param>
        /// <param name="x1">Interval end.</param>
        public Interval(int x0, int x1)
        {
            // Takes the half-open range [x0, x1) and stores it closed. (10, 20) becomes min 10,
            // max 19, and (5, 5) becomes min 5, max 4.
            min = x0;
            max = x1 - 1;
        }

        #endregion



        #region Properties

        /// <summary>
        /// Interval end
        /// </summary>
        public int max { get; internal set; }

        /// <summary>
        /// Interval start
        /// </summary>
        public int min { get; internal set; }

        #endregion


        #region Operators

        /// <summary>
        /// Compare method, if left and right equals return value equals true, else false.
        /// </summary>
        /// <param name="left">Left interval.</param>
        /// <param name="right">Right interval.</param>
        /// <returns>True or false.</returns>
        public static bool operator ==(Interval left, Interval right)
        {
            // Compares bounds only. Neither operand may be null.
            if (left.min == right.min && left.max == right.max)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compare method if left is greater than right return value equals true, else false.
        /// </summary>
        /// <param name="left">Left interval.</param>
        /// <param name="right">Right interval.</param>
        /// <returns>True or false.</returns>
        public static bool operator >(Interval left, Interval right)
        {
            return right < left;
        }

        /// <summary>
        /// Compare method, if left and right are not equals return value equals true, else false.
        /// </summary>
        /// <param name="left">Left interval.</param>
        /// <param name="right">Right interval.</param>
        /// <returns>True or false.</returns>
        public static bool operator !=(Interval left, Interval right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Compare method if left is lesser than right return value equals true, else false.
        /// </summary>
        /// <param name="left">Left interval.</param>
        /// <param name="right">Right interval.</param>
        /// <returns>True or false.</returns>
        public static bool operator <(Interval left, Interval right)
        {
            // Orders by min, then by max. Equal intervals are neither less nor greater.
            if (left.min == right.min)
            {
                if (left.max == right.max)
                {
                    return false;
                }
                else if (left.max > right.max)
                {
                    return false;
                }

                return true;
            }
            else if (right.min < left.min)
            {
                return false;
            }

            return true;
        }

        #endregion


        #region Public Methods

        /// <summary>
        /// Equals method.
        /// </summary>
        /// <param name="obj">Object.</param>
        /// <returns>True or false.</returns>
        public override bool Equals(object obj)
        {
            // obj must be a non-null Interval, otherwise the cast or the comparison throws.
            return this == (Interval)obj;
        }

        /// <summary>
        /// Get hash code methods.
        /// </summary>
        /// <returns>HashCode.</returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Set true when overlap current interval with given, else false.
        /// </summary>
        /// <param name="i">Given interval.</param>
        /// <returns>True or false.</returns>
        public bool Overlaps(IInterval i)
        {
            // Both ends are closed, so sharing one point counts: [0, 9] overlaps [9, 20] but not
            // [10, 20].
            return min <= i.max && !(i.min > max);
        }

        #endregion
    }

    /// <summary>
    /// Red-black tree ordered by Interval, with top-down insert and delete. Each node keeps every
    /// value stored under an identical interval. A node's Max is the largest end in its subtree and
    /// lets searches skip left subtrees.
    /// </summary>
    public class IntervalTree<TValue>
    {
        #region IntervalNode Class

        private sealed class IntervalNode
        {
            #region Constructor

            public IntervalNode()
            {
                Left = null;
                Right = null;
                // Nodes built this way serve only as the sentinel head above the root.
                Interval = new Interval(0, 0);
                Red = true;
                Data = new List<TValue>();
            }

            public IntervalNode(Interval interval)
            {
                Left = null;
                Right = null;
                Interval = interval;
                Red = true;
                Data = new List<TValue>();
            }

            public IntervalNode(Interval interval, TValue value)
            {
                Left = null;
                Right = null;
                Interval = interval;
                Red = true;
                Data = new List<TValue> { value };
            }

            #endregion

            #region Properties

            public List<TValue> Data { get; }

            public IntervalNode Left { get; private set; }

            /// <summary>
            /// Recomputed on every read by walking the whole subtree, so it always reflects the
            /// current ends. A missing child counts as 0.
            /// </summary>
            public int Max { get { return GetMax(Interval.max, Left?.Max ?? 0, Right?.Max ?? 0); } }

            public bool Red { get; set; }

            public IntervalNode Right { get; set; }

            public Interval Interval { get; set; }

            #endregion


            #region Public Methods

            /// <summary>
            /// Get item.
            /// </summary>
            /// <param name="dir">direction.</param>
            /// <returns>Item.</returns>
            internal IntervalNode GetDirNode(bool dir)
            {
                // false means left and true means right. Rotate and both top-down walks rely on
                // this convention.
                if (!dir)
                {
                    return Left;
                }

                return Right;
            }

            /// <summary>
            /// Set item.
            /// </summary>
            /// <param name="dir">Direction.</param>
            /// <param name="node">Interval node.</param>
            internal void SetDirNode(bool dir, IntervalNode node)
            {
                if (dir)
                {
                    Right = node;
                }
                else
                {
                    Left = node;
                }
            }

            #endregion


            #region Private Methods

            /// <summary>
            /// Get maximum of three values.
            /// </summary>
            /// <param name="x">X.</param>
            /// <param name="y">Y.</param>
            /// <param name="z">Z.</param>
            /// <returns>Max of three values.</returns>
            private int GetMax(int x, int y, int z)
            {
                return Math.Max(x, Math.Max(y, z));
            }

            #endregion
        }

        #endregion

        #region Private Fields

        private IntervalNode root;

        #endregion

        #region Constructor

        /// <summary>
        /// Instantiation.
        /// </summary>
        public IntervalTree()
        {
            root = null;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The same value under the same interval is stored once. Equal intervals share one node.
        /// </summary>
        public void Insert(Interval interval, TValue data)
        {
            var node = new IntervalNode(interval, data);
            InsertTopDown(node);
        }

        public bool Remove(Interval interval, TValue data)
        {
            var found = false;
            // Returns true when the value was removed, either from a shared node's list or by
            // unlinking its node.
            if (root != null)
            {
                var node = new IntervalNode(interval, data);
                // The sentinel head holds the root on its right, so rotations at the root need no
                // special case.
                var head = new IntervalNode(null);
                IntervalNode match = null;
                IntervalNode p = null;
                IntervalNode q = head;
                var dir = true;
                q.Right = root;

                while (q.GetDirNode(dir) != null)
                {
                    var last = dir;
                    var grandparent = p;
                    p = q; // Advance next level
                    q = q.GetDirNode(dir);
                    // The walk does not stop at a match. It keeps going to the in-order neighbour,
                    // whose content replaces the matched node at the end.
                    dir = q.Interval < node.Interval;
                    if (q.Interval == node.Interval && q.Data.Contains(data))
                    {
                        match = q;
                        // If other values share the node, only this value is dropped and the node
                        // stays, which is why match is cleared.
                        if (q.Data.Count > 1)
                        {
                            q.Data.Remove(data);
                            match = null;
                            found = true;
                        }
                    }

                    if (!IsRed(q) && !IsRed(q.GetDirNode(dir)))
                    {
                        if (IsRed(q.GetDirNode(!dir)))
                        {
                            p.SetDirNode(last, Rotate(q, dir));
                            p = p.GetDirNode(last);
                        }
                        else if (!IsRed(q.GetDirNode(!dir)))
                        {
                            var s = p.GetDirNode(!last);
                            if (s != null)
                            {
                                if (!IsRed(s.GetDirNode(!last)) && !IsRed(s.GetDirNode(last)))
                                {
                                    // Color flip
                                    p.Red = false;
                                    s.Red = true;
                                    q.Red = true;
                                }
                                else if (grandparent != null)
                                {
                                    var dir2 = grandparent.Right == p;
                                    if (IsRed(s.GetDirNode(last)))
                                    {
                                        grandparent.SetDirNode(dir2, RotateDouble(p, last));
                                    }
                                    else if (IsRed(s.GetDirNode(!last)))
                                    {
                                        grandparent.SetDirNode(dir2, Rotate(p, last));
                                    }

                                    q.Red = grandparent.GetDirNode(dir2).Red = true;
                                    grandparent.GetDirNode(dir2).Left.Red = false;
                                    grandparent.GetDirNode(dir2).Right.Red = false;
                                }
                            }
                        }
                    }
                }
                // Replace and remove
                if (match != null)
                {
                    // The last node reached has at most one child. Its interval and values move
                    // into the matched node, then its child is linked to p in its place.
                    match.Data.Clear();
                    match.Interval = q.Interval;
                    match.Data.AddRange(q.Data);
                    p.SetDirNode(p.GetDirNode(true) == q, q.GetDirNode(q.GetDirNode(false) == null));
                    found = true;
                }

                // Rotations may have replaced the root, so it is read back from the sentinel. The
                // root is always black.
                root = head.Right;
                if (root != null)
                {
                    root.Red = false;
                }
            }

            return found;
        }

        /// <summary>
        /// Returns values of every node overlapping [x0, x1 - 1]. A value stored under several
        /// intervals can appear more than once.
        /// </summary>
        public List<TValue> Stab(int x0, int x1)
        {
            var list = new List<TValue>();
            var i = new Interval(x0, x1);
            Find(ref list, root, i);
            return list;
        }

        public SortedList<int, InstrumentCore> Stab(int x0, int x1, bool ordered, bool getChildren)
        {
            var ret = new Multimap<int, InstrumentCore>();
            SortedList<int, InstrumentCore> orderedList = new SortedList<int, InstrumentCore>();
            // Stab(10, 20, ...) searches min 10, max 19, as Stab(10, 20) does, and Stab(10, 10, ...)
            // searches the point 10.
            var i = new Interval(x0, x0 == x1 ? x1 + 1 : x1);
            Find(ref ret, root, i);

            foreach (var value in ret.Values)
            {
                // Without children, only parentless items with an order index other than -1 are
                // kept, keyed by that index. SortedList.Add throws on a repeated key.
                if (!getChildren)
                {
                    if (value.Parent == null)
                    {
                        if (value.GetOrderIndex() != -1)
                        {
                            orderedList.Add(value.GetOrderIndex(), value);
                        }
                    }
                }
                else
                {
                    // A child is keyed by its own index plus its parent's index plus one, moved to
                    // the next free key on a clash. A child at 0 under a parent at 3 gets 4, or 5
                    // if 4 is taken.
                    var index = value.GetOrderIndex();
                    if (value.Parent != null)
                    {
                        index += ((InstrumentCore)value.Parent).GetOrderIndex() + 1;
                    }

                    if (orderedList.Keys.Contains(index))
                    {
                        // while there is all ready added item with this index take the next one
                        while (orderedList.Keys.Contains(++index)) ;
                    }

                    orderedList.Add(index, value);
                }
            }

            return orderedList;
        }

        public SortedList<int, InstrumentCore> Stab(int x0, int x1, bool ordered)
        {
            return Stab(x0, x1, ordered, false);
        }

        /// <summary>
        /// Returns one overlapping value, or default(TValue) when nothing overlaps.
        /// </summary>
        public TValue StabForOne(int x0, int x1)
        {
            TValue ret = default(TValue);
            var i = new Interval(x0, x1);
            FindOne(ref ret, root, i);
            return ret;
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Clear information in nodes.
        /// </summary>
        internal void Clear()
        {
            ClearSubTree(root);
            root = null;
        }

        /// <summary>
        /// Translate method.
        /// </summary>
        /// <param name="amount">Amount.</param>
        internal void Translate(int amount)
        {
            // Every end moves by the same amount, so the order is kept. Nodes hold the Interval
            // objects passed to Insert, so those objects shift too.
            TranslateRecursive(root, amount);
        }

        /// <summary>
        /// Update.
        /// </summary>
        /// <param name="intervalOld">Old interval.</param>
        /// <param name="intervalNew">New interval.</param>
        /// <param name="val">Value.</param>
        internal void Update(Interval intervalOld, Interval intervalNew, TValue val)
        {
            // The new interval is inserted only when the old entry was found, so an absent value
            // stays absent.
            if (Remove(intervalOld, val))
            {
                Insert(intervalNew, val);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Clear the inner tree.
        /// </summary>
        /// <param name="node">The suptree node.</param>
        private void ClearSubTree(IntervalNode node)
        {
            if (node != null)
            {
                ClearSubTree(node.Right);
                ClearSubTree(node.Left);
            }
        }

        /// <summary>
        /// Find method help to stab in tree.
        /// </summary>
        /// <param name="ret">List of data values.</param>
        /// <param name="rootNode">Root node.</param>
        /// <param name="i">Interval that determines stab range.</param>
        private void Find(ref List<TValue> ret, IntervalNode rootNode, Interval i)
        {
            if (rootNode != null)
            {
                if (rootNode.Interval.Overlaps(i))
                {
                    ret.AddRange(rootNode.Data);
                }

                // The left subtree is entered only if some end in it reaches the query start. The
                // right subtree is always visited.
                if (rootNode.Left != null && rootNode.Left.Max >= i.min)
                {
                    Find(ref ret, rootNode.Left, i);
                }

                Find(ref ret, rootNode.Right, i);
            }
        }

        /// <summary>
        /// Find method help to stab in tree.
        /// </summary>
        /// <param name="ret">List of data values.</param>
        /// <param name="rootNode">Root node.</param>
        /// <param name="i">Interval that determines stab range.</param>
        private void Find(ref Multimap<int, InstrumentCore> ret, IntervalNode rootNode, Interval i)
        {
            if (rootNode != null)
            {
                if (rootNode.Interval.Overlaps(i))
                {
                    foreach (var item in rootNode.Data)
                    {
                        InstrumentCore value = item as InstrumentCore;
                        if (value != null)
                        {
                            ret.Add(value.GetOrderIndex(), value);
                        }
                    }
                }

                if (rootNode.Left != null && rootNode.Left.Max >= i.min)
                {
                    Find(ref ret, rootNode.Left, i);
                }

                Find(ref ret, rootNode.Right, i);
            }
        }

        /// <summary>
        /// Find method help to stab in tree.
        /// </summary>
        /// <param name="ret">List of data values.</param>
        /// <param name="rootNode">Root node.</param>
        /// <param name="i">Interval that determines stab range.</param>
        private void FindOne(ref TValue ret, IntervalNode rootNode, Interval i)
        {
            if (rootNode != null)
            {
                if (rootNode.Interval.Overlaps(i))
                {
                    // Stops at the first overlapping node here. When this node does not overlap, a
                    // match from the right subtree replaces one from the left, so no particular
                    // match is promised.
                    ret = rootNode.Data[0];
                    return;
                }

                if (rootNode.Left != null && rootNode.Left.Max >= i.min)
                {
                    FindOne(ref ret, rootNode.Left, i);
                }

                FindOne(ref ret, rootNode.Right, i);
            }
        }

        /// <summary>
        /// Help method to insert value in tree.
        /// </summary>
        /// <param name="nodeInsert">Item to insert.</param>
        private void InsertTopDown(IntervalNode nodeInsert)
        {
            // Top-down insert: colours are flipped on the way down, so no fix-up pass back up is
            // needed.
            if (root == null)
            {
                root = nodeInsert;
            }
            else
            {
                var head = new IntervalNode();
                IntervalNode gp, ggp;
                var q = head;
                ggp = gp = null;
                var p = q.Right = root;
                var dir = false;
                var last = false;
                var found = true;

                while (true)
                {
                    if (p == null)
                    {
                        found = false;

                        p = nodeInsert;
                        // By this point gp holds the parent of the empty slot.
                        gp?.SetDirNode(dir, p);
                    }
                    else if (IsRed(p.Left) && IsRed(p.Right))
                    {
                        // Colour flip: a black node with two red children becomes red and its
                        // children black.
                        p.Red = true;
                        p.Left.Red = false;
                        p.Right.Red = false;
                    }

                    // Two reds in a row are fixed by rotating at the grandparent ggp, whose parent
                    // q receives the new subtree.
                    if (IsRed(p) && IsRed(gp))
                    {
                        bool dir2 = q.Right == ggp;

                        if (p == gp?.GetDirNode(last))
                        {
                            q.SetDirNode(dir2, Rotate(ggp, !last));
                        }
                        else
                        {
                            q.SetDirNode(dir2, RotateDouble(ggp, !last));
                        }
                    }

                    // An equal interval merges into the existing node. found is false when p is
                    // the new node itself, so there is nothing to merge.
                    if (p?.Interval == nodeInsert.Interval)
                    {
                        if (found)
                        {
                            if (!p.Data.Contains(nodeInsert.Data[0]))
                            {
                                p.Data.AddRange(nodeInsert.Data);
                            }
                        }
                        break;
                    }

                    last = dir;
                    dir = p.Interval < nodeInsert.Interval;
                    if (ggp != null)
                    {
                        q = ggp;
                    }

                    ggp = gp;
                    gp = p;
                    p = p.GetDirNode(dir);

                    if (p != null)
                    {
                        if (p.Interval == nodeInsert.Interval)
                        {
                            found = true;
                        }
                    }
                }
                root = head.Right;
            }

            // The root is always black.
            root.Red = false;
        }

        /// <summary>
        /// Determine if node is red or not.
        /// </summary>
        /// <param name="node">Current node.</param>
        private bool IsRed(IntervalNode node)
        {
            return node != null && node.Red;
        }

        /// <summary>
        /// Rotate method for orientation in tree.
        /// </summary>
        /// <param name="node">Current node.</param>
        /// <param name="dir">Direction.</param>
        /// <returns>Determines where to go in tree.</returns>
        private IntervalNode Rotate(IntervalNode node, bool dir)
        {
            // The child on the !dir side must exist. It becomes the top, coloured black, and the
            // old top becomes red.
            var save = node.GetDirNode(!dir);
            node.SetDirNode(!dir, save.GetDirNode(dir));
            save.SetDirNode(dir, node);
            node.Red = true;
            save.Red = false;
            return save;
        }

        /// <summary>
        /// Double rotate method rotates two times.
        /// </summary>
        /// <param name="node">Current node.</param>
        /// <param name="dir">Direction.</param>
        /// <returns>Determines where to go in tree.</returns>
        private IntervalNode RotateDouble(IntervalNode node, bool dir)
        {
            // The first rotation turns a zig-zag into a straight line, and the second lifts the
            // middle node.
            node.SetDirNode(!dir, Rotate(node.GetDirNode(!dir), !dir));
            return Rotate(node, dir);
        }

        /// <summary>
        /// Translate method help to move item in tree.
        /// </summary>
        /// <param name="node">Current node.</param>
        /// <param name="amount">Amount.</param>
        private void TranslateRecursive(IntervalNode node, int amount)
        {
            if (node != null)
            {
                TranslateRecursive(node.Right, amount);
                TranslateRecursive(node.Left, amount);
                node.Interval.min += amount;
                node.Interval.max += amount;
            }
        }

        #endregion
    }
}

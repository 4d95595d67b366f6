/*
 * Pins down the interval tree's behaviour: which stored values a range query returns, how ordered
 * queries key instruments by their place in their list, how equal intervals and removals interact,
 * and the helper types it rests on. An interval covers its first number up to one below its
 * second, and queries match the same half-open way. The randomised test compares every answer with
 * a brute-force filter over a plain list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using torneTec.Visualization.Layouter;
using Xunit;

namespace Layouter.Tests
{
    public class IntervalTreeTests
    {
        [Fact]
        public void StoresInstrumentsAndStabsThemBackInOrder()
        {
            var top = new InstrumentList();
            var a = new InstrumentCore(1);
            var b = new InstrumentCore(2);
            var c = new InstrumentCore(3);
            top.Add(a);
            top.Add(b);
            top.Add(c);
            var child = new InstrumentCore(4);
            // The list itself is dropped; it only serves to make child a child of b.
            new InstrumentList(b).Add(child);

            var tree = new IntervalTree<InstrumentCore>();
            tree.Insert(new Interval(0, 100), a);
            tree.Insert(new Interval(50, 150), b);
            tree.Insert(new Interval(60, 80), child);
            tree.Insert(new Interval(200, 300), c);

            // Query 40 to 90 overlaps a, b and child but not c; the unordered result has no fixed
            // order, so both sides are sorted.
            Assert.Equal(new[] { a, b, child }.OrderBy(i => i.UniqueID), tree.Stab(40, 90).OrderBy(i => i.UniqueID));
            Assert.Equal(new[] { c }, tree.Stab(250, 260));

            // With the third argument the result is keyed by order index and children are left
            // out, even though child's interval lies inside the query.
            var ordered = tree.Stab(0, 400, true);
            Assert.Equal(new[] { 0, 1, 2 }, ordered.Keys);
            Assert.Equal(new[] { a, b, c }, ordered.Values);

            // The fourth argument brings child in after a and b, under key 2.
            var withChildren = tree.Stab(40, 90, true, true);
            Assert.Equal(new[] { 0, 1, 2 }, withChildren.Keys);
            Assert.Equal(new[] { a, b, child }, withChildren.Values);

            // Query 120 to 201 meets the end of b and the first unit of c; child is not hit, so
            // the children flag changes nothing here.
            Assert.Equal(new[] { b, c }, tree.Stab(120, 201, true).Values);
            Assert.Equal(new[] { b, c }, tree.Stab(120, 201, true, true).Values);
            // A zero-width query at 200 still hits c, which starts there.
            Assert.Equal(new[] { c }, tree.Stab(200, 200, true).Values);
        }

        [Fact]
        public void EndsAreClosedAndTouchingNeighboursAreNotHit()
        {
            var tree = new IntervalTree<string>();
            // left covers 0 to 9 and right covers 10 to 19, so the shared number 10 belongs only
            // to right.
            tree.Insert(new Interval(0, 10), "left");
            tree.Insert(new Interval(10, 20), "right");

            Assert.Equal(new[] { "right" }, tree.Stab(10, 20));
            Assert.Equal(new[] { "left" }, tree.Stab(9, 10));
            Assert.Empty(tree.Stab(20, 30));
            Assert.Equal("right", tree.StabForOne(19, 25));
            // No interval reaches 20, so StabForOne gives the default, null for strings.
            Assert.Null(tree.StabForOne(20, 30));
        }

        [Fact]
        public void EqualIntervalsShareOneNodeAndRemoveDropsOneValue()
        {
            var tree = new IntervalTree<string>();
            tree.Insert(new Interval(0, 10), "a");
            tree.Insert(new Interval(0, 10), "b");
            // Inserting a at the same interval again stores nothing new, so one Remove takes a out
            // completely.
            tree.Insert(new Interval(0, 10), "a");
            tree.Insert(new Interval(20, 30), "c");
            Assert.Equal(new[] { "a", "b" }, tree.Stab(0, 10));

            Assert.True(tree.Remove(new Interval(0, 10), "a"));
            Assert.Equal(new[] { "b" }, tree.Stab(0, 10));
            Assert.False(tree.Remove(new Interval(0, 10), "a"));
            // Removal needs the exact interval; 0 to 11 is a different node even though it covers
            // b.
            Assert.False(tree.Remove(new Interval(0, 11), "b"));

            Assert.True(tree.Remove(new Interval(0, 10), "b"));
            Assert.Empty(tree.Stab(0, 10));
            Assert.Equal(new[] { "c" }, tree.Stab(0, 100));
        }

        [Fact]
        public void AnswersStayRightAfterManyInsertsAndRemoves()
        {
            // A fixed seed makes the 2000 steps repeatable; each inserted value is its step
            // number, so every entry is unique and Remove can name it.
            var random = new Random(7);
            var tree = new IntervalTree<int>();
            var stored = new List<Tuple<int, int, int>>();
            for (var step = 0; step < 2000; step++)
            {
                if (stored.Count > 0 && random.Next(3) == 0)
                {
                    var victim = stored[random.Next(stored.Count)];
                    Assert.True(tree.Remove(new Interval(victim.Item1, victim.Item2), victim.Item3));
                    stored.Remove(victim);
                }
                else
                {
                    var x0 = random.Next(1000);
                    // The end is at least one past the start, so no stored interval is empty.
                    var entry = Tuple.Create(x0, x0 + 1 + random.Next(50), step);
                    tree.Insert(new Interval(entry.Item1, entry.Item2), entry.Item3);
                    stored.Add(entry);
                }

                var q0 = random.Next(1000);
                var q1 = q0 + 1 + random.Next(100);
                // The expected set uses half-open overlap: start before the query end, and end
                // after the query start.
                var expected = stored.Where(e => e.Item1 < q1 && q0 < e.Item2).Select(e => e.Item3).OrderBy(v => v);
                Assert.Equal(expected, tree.Stab(q0, q1).OrderBy(v => v));
            }
        }

        [Fact]
        public void UpdateTranslateAndClear()
        {
            var tree = new IntervalTree<string>();
            tree.Insert(new Interval(0, 10), "a");

            tree.Update(new Interval(0, 10), new Interval(50, 60), "a");
            Assert.Empty(tree.Stab(0, 10));
            Assert.Equal(new[] { "a" }, tree.Stab(55, 56));

            // Updating a value not stored at the old interval inserts nothing at the new one.
            tree.Update(new Interval(0, 10), new Interval(80, 90), "absent");
            Assert.Empty(tree.Stab(80, 90));

            // Translate shifts every stored interval, so a now lies at 150 to 159.
            tree.Translate(100);
            Assert.Empty(tree.Stab(50, 60));
            Assert.Equal(new[] { "a" }, tree.Stab(150, 160));

            tree.Clear();
            Assert.Empty(tree.Stab(0, 1000));
        }

        [Fact]
        public void IntervalOrderingAndOverlaps()
        {
            var a = new Interval(0, 10);
            // max is the last covered number, one below the end.
            Assert.Equal(9, a.max);
            // Intervals order by start, then by end: a comes before a longer interval from 0 and
            // before any interval starting later.
            Assert.True(a < new Interval(0, 11));
            Assert.True(a < new Interval(1, 5));
            Assert.True(new Interval(1, 5) > a);
            Assert.False(a < new Interval(0, 10));
            Assert.True(a == new Interval(0, 10));
            Assert.True(a.Equals(new Interval(0, 10)));
            Assert.True(a != new Interval(0, 9));

            // The overlap includes 9, the last number of a, but not 10.
            Assert.True(a.Overlaps(new Interval(9, 20)));
            Assert.False(a.Overlaps(new Interval(10, 20)));
            Assert.True(new Interval(5, 6).Overlaps(a));
        }

        [Fact]
        public void OrderedStabPutsChildrenAfterTheirParentAndMovesClashesOn()
        {
            var top = new InstrumentList();
            var parent = new InstrumentCore(1);
            var next = new InstrumentCore(2);
            top.Add(parent);
            top.Add(next);
            var children = new InstrumentList(parent);
            var first = new InstrumentCore(3);
            children.Add(first);
            var loose = new InstrumentCore(4);

            var tree = new IntervalTree<InstrumentCore>();
            foreach (var instrument in new[] { parent, next, first, loose })
            {
                tree.Insert(new Interval(0, 10), instrument);
            }

            // loose belongs to no list, so its order index is -1.
            Assert.Equal(-1, loose.GetOrderIndex());
            // Without the children flag only the top-level parent and next come back; first and
            // loose need the flag.
            Assert.Equal(new[] { parent, next }, tree.Stab(0, 10, true).Values);

            var all = tree.Stab(0, 10, true, true);
            // With the flag, loose sits at -1 and parent at 0; next and first take 1 and 2, a
            // clashing index being moved on to the next free key, and which gets which is not
            // pinned.
            Assert.Equal(new[] { -1, 0, 1, 2 }, all.Keys);
            Assert.Equal(parent, all[0]);
            Assert.Equal(loose, all[-1]);
            Assert.Equal(new[] { next, first }.OrderBy(i => i.UniqueID), new[] { all[1], all[2] }.OrderBy(i => i.UniqueID));
        }

        [Fact]
        public void MultimapUpdateAndGetValues()
        {
            var map = new Multimap<int, string>();
            map.Add(1, "a");
            map.Add(1, "b");
            // GetValues gives null, not an empty list, for a key never added.
            Assert.Null(map.GetValues(2));

            map.Update(1, 2, "a");
            Assert.Equal(new[] { "b" }, map.GetValues(1));
            Assert.Equal(new[] { "a" }, map.GetValues(2));

            // Unlike the tree's Update, moving a value from an absent key still adds it under the
            // new key.
            map.Update(3, 2, "c");
            Assert.Equal(new[] { "a", "c" }, map.GetValues(2));
            Assert.Equal(3, map.Values.Count);
        }

        [Fact]
        public void Comparers()
        {
            var intervals = new IntervalComparer();
            Assert.True(intervals.Equals(new Interval(10, 21), new Interval(10, 21)));
            Assert.False(intervals.Equals(new Interval(10, 21), new Interval(11, 20)));
            Assert.Equal(intervals.GetHashCode(new Interval(10, 21)), intervals.GetHashCode(new Interval(10, 21)));

            var zOrder = new List<int> { 1, 5, 3 };
            zOrder.Sort(new ZOrderListComparer());
            Assert.Equal(new[] { 5, 3, 1 }, zOrder);

            var list = new InstrumentList();
            var a = new InstrumentCore(10);
            var b = new InstrumentCore(20);
            list.Add(a);
            list.Add(b);
            var comparer = new OrderIndexComparer();
            // The regions are null, so the result comes from the instruments' places in their
            // list: b, added second, sorts after a.
            Assert.True(comparer.Compare(new KeyValuePair<InstrumentCore, Region>(b, null), new KeyValuePair<InstrumentCore, Region>(a, null)) > 0);
            Assert.Equal(0, comparer.Compare(new KeyValuePair<InstrumentCore, Region>(a, null), new KeyValuePair<InstrumentCore, Region>(a, null)));
        }
    }
}

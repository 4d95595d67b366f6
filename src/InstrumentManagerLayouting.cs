/*
 * Places top-level instruments in a layout area whose bottom-right corner is kept in point.
 * CalculateBRPoint derives that corner from all top-level instrument positions.
 * FitInstrumentIntoRect then places one instrument: at the origin when the area is empty, else in
 * the first free gap found by scanning columns ten pixels apart, else by growing the area right or
 * down, whichever ratio lies nearer 16:9.
 */
using System;
using System.Drawing;
using torneTec.Runtime.InstrumentManagement;

namespace torneTec.Visualization.Layouter
{
    internal class InstrumentManagerLayouting
    {
        #region Private Fields

        /// <summary>
        /// Instrument container item.
        /// </summary>
        private InstrumentManager container;

        /// <summary>
        /// Bottom right point.
        /// </summary>
        private Point point;

        /// <summary>
        /// Default ratio.
        /// </summary>
        private readonly float ratio = 16 / 9f;

        /// <summary>
        /// Step width.
        /// </summary>
        private readonly int stepWidth = 10;

        #endregion


        #region Constructor

        /// <summary>
        /// Instantiation.
        /// </summary>
        /// <param name="container">Instrument container item.</param>
        internal InstrumentManagerLayouting(InstrumentManager container)
        {
            this.container = container;
        }

        #endregion


        #region Public Methods

        /// <summary>
        /// Automatically fit instrument in parent rectangle if is needed
        /// </summary>
        /// <param name="ic">Instrument that is moved or resized.</param>
        public void FitInstrumentIntoRect(InstrumentCore ic)
        {
            // A child of a parent that is not a group is not placed on its own; its parent is
            // placed instead.
            if (ic.Parent != null && (!(ic.Parent is GroupInstrumentCore)))
            {
                ic = ic.Parent as InstrumentCore;
            }

            if (ic != null)
            {
                // An empty corner means nothing is placed yet, so the instrument goes to the
                // origin and its size becomes the corner.
                if (point == Point.Empty)
                {

                    ic.Position = new Rectangle(Point.Empty, ic.Position.Size);
                    point.X = ic.Position.Width;
                    point.Y = ic.Position.Height;
                }
                else
                {
                    ic.Position = new Rectangle(Point.Empty, ic.Position.Size);
                    var placed = false;

                    // Candidate columns keep the instrument within the current width; with point.X
                    // 200 and width 50, i runs 0, 10, ..., 150.
                    for (var i = 0; i <= point.X - ic.Position.Width && !placed; i = i + stepWidth)
                    {

                        var intervalTreeHBand = new IntervalTree<InstrumentCore>();
                        // Interval(a, b) covers a to b-1, so this asks the container's tree for
                        // entries overlapping columns i+1 to i+width-1.
                        var hits = container.ToplevelInstrumentsTree.Stab(i + 1,
                            i + ic.Position.Width);

                        foreach (var item in hits)
                        {
                            if (item != ic)
                            {
                                intervalTreeHBand.Insert(
                                    new Interval(item.Position.Top, item.Position.Bottom),
                                    item);
                            }
                        }

                        hits.Clear();
                        var y = 0;
                        while (y <= point.Y - ic.Position.Height)
                        {
                            // For example, an instrument with Top 0 and Bottom 50 is stored as
                            // 0..49, so a query at y 50 with height 30 (51..79) misses it and the
                            // instrument goes at (i, 50).
                            var hit = intervalTreeHBand.StabForOne(y + 1,
                                y + ic.Position.Height);
                            if (hit == null)
                            {
                                ic.Position = new Rectangle(i, y, ic.Position.Width,
                                    ic.Position.Height);
                                placed = true;
                                break;
                            }

                            // On a hit the search jumps to that instrument's bottom, and at least
                            // to this instrument's own height.
                            y = hit.Position.Bottom;
                            if (ic.Position.Bottom > y)
                            {
                                y = y + (ic.Position.Bottom - y);
                            }
                        }
                    }

                    if (!placed)
                    {
                        // Example: point (160, 90) and a 20x30 instrument give 180/90 = 2.0 to the
                        // right and 160/120 = 1.33 below; 2.0 is closer to 1.78, so it goes at
                        // (160, 0) and point becomes (180, 90).
                        var widthAddRight = point.X + ic.Position.Width;
                        var heightAddRight = point.Y;
                        var widthAddToBottom = point.X;
                        var heightAddToBottom = point.Y + ic.Position.Height;
                        var valueAddRight = (float)widthAddRight / heightAddRight;
                        var valueAddToBottom = (float)widthAddToBottom / heightAddToBottom;
                        if (Math.Abs(valueAddRight - ratio) < Math.Abs(valueAddToBottom - ratio))
                        {
                            ic.Position = new Rectangle(point.X, 0, ic.Position.Width, ic.Position.Height);
                            point.X += ic.Position.Width;
                            point.Y = Math.Max(point.Y, ic.Position.Height);
                        }
                        else
                        {
                            ic.Position = new Rectangle(0, point.Y, ic.Position.Width, ic.Position.Height);
                            point.Y += ic.Position.Height;
                            point.X = Math.Max(point.X, ic.Position.Width);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calculate point for bottom right instrument.
        /// </summary>
        internal void CalculateBRPoint()
        {
            // With no top-level instruments point stays empty, so the next fit starts at the
            // origin.
            point = Point.Empty;
            Rectangle res;
            if (container.ToplevelInstruments.Count > 0)
            {
                res = container.ToplevelInstruments.GetItem(0).Position;
                for (var i = 1; i < container.ToplevelInstruments.Count; i++)
                {
                    res = Rectangle.Union(res, container.ToplevelInstruments.GetItem(i).Position);
                }

                // Width plus X gives the right edge; a union at (10, 20) sized 100x50 yields point
                // (110, 70).
                res.Width = res.Width + res.X;
                res.Height = res.Height + res.Y;
                res.X = 0;
                res.Y = 0;
                point = new Point(res.Width, res.Height);
            }
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        internal void Dispose()
        {
            // Drops the container reference; fitting and the corner calculation read container and
            // need it set.
            container = null;
        }

        #endregion
    }
}

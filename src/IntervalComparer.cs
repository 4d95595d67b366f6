using System.Collections.Generic;

namespace torneTec.Visualization.Layouter
{
    /// <summary>
    /// Compare class to compare two intervals
    /// </summary>
    class IntervalComparer : IEqualityComparer<IInterval>
    {
        #region IEqualityComparer<IInterval> Members

        /// <summary>
        /// checks if two intervals are the same
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public bool Equals(IInterval x, IInterval y)
        {
            // Two intervals are equal exactly when both bounds match.
            return (x.max == y.max) && (x.min == y.min);
        }

        /// <summary>
        /// calculates the hash code as the middle of the interval
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int GetHashCode(IInterval obj)
        {
            // Equal intervals give equal midpoints, e.g. 10..20 gives 15; different intervals with
            // the same midpoint collide but still compare unequal. The sum can overflow for very
            // large bounds.
            return (obj.max + obj.min) / 2;
        }

        #endregion
    }
}

using System.Collections.Generic;

namespace torneTec.Visualization.Layouter
{
    /// <summary>
    /// Z-Order comparer implementation
    /// </summary>
    class ZOrderListComparer: IComparer<int>
    {
        #region IComparer<int> Members

        /// <summary>
        /// Sorts to descending order, not ascending, because Getting the zOrderList translates
        /// this int ZOrder list into a z-ordered list of indices
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public int Compare(int x, int y)
        {
            // Reversed comparison, so larger values come first: 5 before 3 before 1; equal values
            // give 0.
            return (x < y ? 1 : (y < x ? -1 : 0)); 
        }

        #endregion
    }
}

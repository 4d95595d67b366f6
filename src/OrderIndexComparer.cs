/*
 * Orders instrument/region pairs in ascending order of the order index that each instrument's
 * containing list reports for its unique ID, ignoring the region.
 */
using System.Collections.Generic;
using System.Drawing;

namespace torneTec.Visualization.Layouter
{
	internal class OrderIndexComparer : IComparer<KeyValuePair<InstrumentCore,Region>>
	{
		internal OrderIndexComparer()
		{
		}

		public int Compare(KeyValuePair<InstrumentCore, Region> x, KeyValuePair<InstrumentCore, Region> y)
		{
			int ix = x.Key.ListContainedIn.GetOrderIndex(x.Key.UniqueID);
			int iy = y.Key.ListContainedIn.GetOrderIndex(y.Key.UniqueID);
			return (ix < iy ? -1 : (ix == iy ? 0 : 1));
		}
	}
}

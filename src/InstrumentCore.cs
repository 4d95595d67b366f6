using torneTec.Visualization.Instruments.Navigator;

namespace torneTec.Visualization.Layouter
{
    /// <summary>
    /// Instrument as the layouter sees it: its unique id, its parent and the list that holds it.
    /// </summary>
    public class InstrumentCore : IInstrumentCore
    {
        /// <summary>
        /// Instantiation.
        /// </summary>
        /// <param name="uniqueID">Unique id of the instrument.</param>
        public InstrumentCore(int uniqueID)
        {
            UniqueID = uniqueID;
        }

        /// <summary>
        /// Unique id of the instrument.
        /// </summary>
        public int UniqueID { get; }

        /// <summary>
        /// Parent instrument, null for a top-level instrument.
        /// </summary>
        public IInstrumentCore Parent { get; internal set; }

        /// <summary>
        /// Instrument list that holds this instrument, null until one does.
        /// </summary>
        public InstrumentList ListContainedIn { get; internal set; }

        /// <summary>
        /// Navigator info of the instrument, null until a navigator gives it one.
        /// </summary>
        public InstrumentCoreNavigatorInfo NavigatorInfo { get; set; }

        /// <summary>
        /// True once the instrument is selected.
        /// </summary>
        public bool Selected { get; internal set; }

        /// <summary>
        /// Order index of this instrument.
        /// </summary>
        /// <returns>Its place in the list that holds it, -1 when none does.</returns>
        public int GetOrderIndex()
        {
            return ListContainedIn?.GetOrderIndex(UniqueID) ?? -1;
        }
    }
}

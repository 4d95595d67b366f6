using System.Collections.Generic;

namespace torneTec.Visualization.Layouter
{
    /// <summary>
    /// Ordered list of the top-level instruments, or of the children of one instrument.
    /// </summary>
    public class InstrumentList
    {
        /// <summary>
        /// Instruments in their order.
        /// </summary>
        private readonly List<InstrumentCore> instruments = new List<InstrumentCore>();

        /// <summary>
        /// Instrument whose children this list holds, null for the top-level list.
        /// </summary>
        private readonly InstrumentCore owner;

        /// <summary>
        /// Instantiation of the top-level list.
        /// </summary>
        public InstrumentList()
        {
        }

        /// <summary>
        /// Instantiation of the list of an instrument's children.
        /// </summary>
        /// <param name="owner">Parent of the instruments added.</param>
        public InstrumentList(InstrumentCore owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Adds an instrument at the end of the list.
        /// </summary>
        /// <param name="instrument">Instrument core.</param>
        public void Add(InstrumentCore instrument)
        {
            instrument.ListContainedIn = this;
            instrument.Parent = owner;
            instruments.Add(instrument);
        }

        /// <summary>
        /// Order index of an instrument.
        /// </summary>
        /// <param name="uniqueID">Unique id of the instrument.</param>
        /// <returns>Its place in this list, -1 when the list does not hold it.</returns>
        public int GetOrderIndex(int uniqueID)
        {
            return instruments.FindIndex(i => i.UniqueID == uniqueID);
        }
    }
}

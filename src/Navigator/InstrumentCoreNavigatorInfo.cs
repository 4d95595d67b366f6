using torneTec.Visualization.Layouter;

namespace torneTec.Visualization.Instruments.Navigator
{
    /// <summary>
    /// What a navigator knows of an instrument: its node there.
    /// </summary>
    public class InstrumentCoreNavigatorInfo
    {
        /// <summary>
        /// Instrument this info belongs to.
        /// </summary>
        private readonly InstrumentCore instrument;

        /// <summary>
        /// Instantiation.
        /// </summary>
        /// <param name="instrument">Instrument this info belongs to.</param>
        public InstrumentCoreNavigatorInfo(InstrumentCore instrument)
        {
            this.instrument = instrument;
        }

        /// <summary>
        /// Node of the instrument in the navigator, null until the navigator sets one.
        /// </summary>
        public INavigatorNotificationSink NotificationSink { get; set; }

        /// <summary>
        /// Selects the instrument.
        /// </summary>
        public void Select()
        {
            instrument.Selected = true;
        }
    }
}

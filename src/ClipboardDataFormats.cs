namespace torneTec.Visualization.Layouter
{
    /// <summary>
    /// Provides instrument data formats for the clipboard.
    /// </summary>
    public static class ClipboardDataFormats
    {
        /// <summary>
        /// This is the clipboard format of instruments.
        /// </summary>
        public static string InstrumentSelectionData = "InstrumentSelectionData";

        /// <summary>
        /// This is the clipboard format of instrument selector.
        /// </summary>
        public static string InstrumentSelectorData = "InstrumentSelectorData";

        /// <summary>
        /// This is the clipboard format of library elements.
        /// </summary>
        public static string LibraryElementData = "LibraryElementData";

        /// <summary>
        /// This is the clipboard format of variable descriptions.
        /// </summary>
        public static string VariableDescription = "torneTec Variable Description Element";

        /// <summary>
        /// This is the clipboard format of measurement variable descriptions.
        /// </summary>
        public static string MeasurementVariableDescription = "torneTec Measurement Variable Description Element";

        /// <summary>
        /// This is the clipboard format of signal lists.
        /// </summary>
        public static string PlotterSignalsFormat = "Plotter_Signals_Format";
    }
}

namespace torneTec.Visualization.Instruments.Navigator
{
    /// <summary>
    /// Navigator window of the host program.
    /// </summary>
    public interface IInstrumentNavigatorWindow
    {
        /// <summary>
        /// Shows the navigator window.
        /// </summary>
        void ShowWindow();
    }
}

namespace torneTec.Visualization.Instruments.Navigator
{
    /// <summary>
    /// Node of an instrument in the host program's navigator.
    /// </summary>
    public interface INavigatorNotificationSink
    {
        /// <summary>
        /// Selects the node in the navigator.
        /// </summary>
        void Select();
    }
}

namespace torneTec.Visualization.Layouter
{
    /// <summary>
    /// Closed interval of two integer values, minimum and maximum refer to start and end of interval.
    /// </summary>
    public interface IInterval
    {
        /// <summary>
        /// Interval end
        /// </summary>
        int max { get; }

        /// <summary>
        /// Interval start
        /// </summary>
        int min { get; }
    }
}

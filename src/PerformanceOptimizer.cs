/*
 * Keeps one static dictionary from a type to its IInstrumentAttributes, created once and reachable
 * throughout the assembly.
 */
using System.Collections.Generic;
using torneTec.Runtime.InstrumentManagement;

namespace torneTec.Visualization.Layouter
{
    internal static class PerformanceOptimizer
    {
        internal static Dictionary<System.Type, IInstrumentAttributes> InstrumentTypeToInstrumentAttribute { get; } = new Dictionary<System.Type, IInstrumentAttributes>();
    }
}

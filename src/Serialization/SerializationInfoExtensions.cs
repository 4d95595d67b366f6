using System.Runtime.Serialization;

namespace torneTec.Visualization.Serialization
{
    /// <summary>
    /// Typed access to serialized values.
    /// </summary>
    internal static class SerializationInfoExtensions
    {
        /// <summary>
        /// Gets a serialized value as the given type.
        /// </summary>
        /// <typeparam name="T">Type of the value.</typeparam>
        /// <param name="info">Serialized data.</param>
        /// <param name="name">Name the value was stored under.</param>
        /// <returns>The value.</returns>
        internal static T GetValue<T>(this SerializationInfo info, string name)
        {
            return (T)info.GetValue(name, typeof(T));
        }
    }
}

using System;
using System.IO;

namespace torneTec.Visualization.Serialization
{
    /// <summary>
    /// Memory stream that can be serialized, so that its bytes and its position survive a round trip.
    /// </summary>
    [Serializable]
    internal class MemoryStreamSerializationProxy : MemoryStream
    {
    }
}

/*
 * Checks a stream class that is both a .NET Stream and a COM IStream, working either over its own
 * storage or over a stream passed in. Bytes written through one face must read back through the
 * other and survive BinaryFormatter serialization. When a COM stream is wrapped, every Stream call
 * must go through that COM stream's methods. TestIStream is a memory-backed IStream to wrap, and
 * ReadThroughIStream is the shared helper for reading through IStream.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Serialization.Formatters.Binary;
using torneTec.Visualization.Layouter;
using Xunit;

namespace Layouter.Tests
{
    public class MultiAccessStreamTests
    {
        private static readonly byte[] Bytes = { 1, 2, 3, 4, 5 };

        [Fact]
        public void BytesWrittenAsStreamComeBackThroughIStreamAndSerialization()
        {
            var stream = new MultiAccessStream();
            stream.Write(Bytes, 0, Bytes.Length);

            IStream comStream = stream;
            // Writing left the position at 5; origin 0 seeks from the start.
            comStream.Seek(0, 0, IntPtr.Zero);
            Assert.Equal(Bytes, ReadThroughIStream(comStream, 10));
            // Flag 1 is STATFLAG_NONAME, so no name string is requested; only the size is checked.
            comStream.Stat(out var stat, 1);
            Assert.Equal(Bytes.Length, stat.cbSize);

            var formatter = new BinaryFormatter();
            var serialized = new MemoryStream();
            formatter.Serialize(serialized, stream);
            serialized.Position = 0;
            var copy = (MultiAccessStream)formatter.Deserialize(serialized);
            // The copy keeps the position of 5 left by the read above, so it must be rewound
            // before reading.
            Assert.Equal(Bytes.Length, copy.Position);
            copy.Position = 0;
            Assert.Equal(Bytes, ReadThroughIStream(copy, 10));

            stream.Dispose();
            Assert.False(stream.CanRead);
        }

        [Fact]
        public void WrappedIStreamIsReadWrittenSoughtAndSized()
        {
            var stream = new MultiAccessStream(new TestIStream());
            stream.Write(Bytes, 0, Bytes.Length);
            stream.WriteByte(6);
            // Length and Position come from the wrapped stream: 6 after five bytes plus one more.
            Assert.Equal(6, stream.Length);
            Assert.Equal(6, stream.Position);

            Assert.Equal(1, stream.Seek(1, SeekOrigin.Begin));
            var buffer = new byte[3];
            Assert.Equal(3, stream.Read(buffer, 0, 3));
            Assert.Equal(new byte[] { 2, 3, 4 }, buffer);

            // Truncating to 2 leaves bytes 1 and 2; reading from position 1 gives 2, then -1 at
            // the end.
            stream.SetLength(2);
            Assert.Equal(2, stream.Length);
            stream.Position = 1;
            Assert.Equal(2, stream.ReadByte());
            Assert.Equal(-1, stream.ReadByte());
        }

        [Fact]
        public void WrappedIStreamRefusesOffsetsAndAsync()
        {
            var stream = new MultiAccessStream(new TestIStream());
            var buffer = new byte[4];
            // IStream.Read and Write take no offset, so a wrapped stream accepts only offset 0,
            // and asynchronous calls are refused.
            Assert.Throws<NotSupportedException>(() => stream.Read(buffer, 1, 2));
            Assert.Throws<NotSupportedException>(() => stream.Write(buffer, 1, 2));
            Assert.Throws<NotSupportedException>(() => stream.BeginRead(buffer, 0, 2, null, null));
            Assert.Throws<NotSupportedException>(() => stream.BeginWrite(buffer, 0, 2, null, null));
        }

        [Fact]
        public void ReadableStreamThatCannotSeekIsReadable()
        {
            // A decompressing GZipStream reads but cannot seek, and the wrapper reports the same.
            var stream = new MultiAccessStream(new GZipStream(new MemoryStream(), CompressionMode.Decompress));
            Assert.True(stream.CanRead);
            Assert.False(stream.CanSeek);
        }

        [Fact]
        public void IStreamSeekWritesTheWholePosition()
        {
            IStream stream = new MultiAccessStream();
            var position = Marshal.AllocHGlobal(sizeof(long));
            try
            {
                // Filling all eight bytes with -1 first means a 32-bit write would leave the upper
                // half set, and the read would not give 3.
                Marshal.WriteInt64(position, -1);
                stream.Seek(3, 0, position);
                Assert.Equal(3, Marshal.ReadInt64(position));
            }
            finally
            {
                Marshal.FreeHGlobal(position);
            }
        }

        /// <summary>
        /// Reads up to count bytes through IStream and trims the buffer to the count the stream
        /// reports through unmanaged memory.
        /// </summary>
        private static byte[] ReadThroughIStream(IStream stream, int count)
        {
            var buffer = new byte[count];
            var read = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                stream.Read(buffer, count, read);
                Array.Resize(ref buffer, Marshal.ReadInt32(read));
                return buffer;
            }
            finally
            {
                Marshal.FreeHGlobal(read);
            }
        }

        /// <summary>
        /// A COM stream over memory, as a component outside .NET would hand one in.
        /// </summary>
        private sealed class TestIStream : IStream
        {
            /// <summary>
            /// Every call works on this one memory stream, so position and length are shared across
            /// them.
            /// </summary>
            private readonly MemoryStream memory = new MemoryStream();

            public void Read(byte[] pv, int cb, IntPtr pcbRead)
            {
                // Always writes the count, so callers must pass a pointer for it.
                Marshal.WriteInt32(pcbRead, memory.Read(pv, 0, cb));
            }

            public void Write(byte[] pv, int cb, IntPtr pcbWritten)
            {
                memory.Write(pv, 0, cb);
                if (pcbWritten != IntPtr.Zero)
                {
                    Marshal.WriteInt32(pcbWritten, cb);
                }
            }

            /// <summary>
            /// COM seek origins 0, 1 and 2 match SeekOrigin Begin, Current and End, so the cast
            /// carries them over; the new position is always written back, so a pointer is
            /// required.
            /// </summary>
            public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
            {
                Marshal.WriteInt64(plibNewPosition, memory.Seek(dlibMove, (SeekOrigin)dwOrigin));
            }

            public void SetSize(long libNewSize)
            {
                memory.SetLength(libNewSize);
            }

            public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
            {
                // Only the size is filled in, which is all the tests read.
                pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG { cbSize = memory.Length };
            }

            /// <summary>
            /// The remaining members are not reached by these tests and throw if called.
            /// </summary>
            public void Clone(out IStream ppstm) { throw new NotImplementedException(); }
            public void Commit(int grfCommitFlags) { throw new NotImplementedException(); }
            public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotImplementedException(); }
            public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotImplementedException(); }
            public void Revert() { throw new NotImplementedException(); }
            public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotImplementedException(); }
        }
    }
}

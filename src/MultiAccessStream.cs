using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

using torneTec.Visualization.Serialization;

namespace torneTec.Visualization.Layouter
{

    /// <summary>
    /// Implements a stream that uses <see cref="IAsyncResult"/>, both a <see cref="Stream"/> and a <see cref="IStream"/>.
    /// </summary>
    [Serializable()]
    public class MultiAccessStream : Stream, IStream, ISerializable
    {
        /// <summary>
        /// Stat flag that omits the name of the stream.
        /// </summary>
        private const int StatFlagNoName = 1;

        /// <summary>
        /// A <see cref="Stream"/> instance
        /// </summary>
        private Stream managedStream;

        /// <summary>
        /// A <see cref="IStream"/> instance
        /// </summary>
        private IStream unmanagedStream;


        #region Construction
        /// <summary>
        /// Creates a new instance of the <see cref="MultiAccessStream" /> class using the serialized data.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected MultiAccessStream(SerializationInfo info, StreamingContext context)
        {
            // The key names must match GetObjectData.
            managedStream = info.GetValue<MemoryStreamSerializationProxy>("m_ManagedStream");
            unmanagedStream = info.GetValue<IStream>("m_UnmanagedStream");
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public MultiAccessStream()
        {
            // The default instance is managed and starts empty.
            this.managedStream = new MemoryStreamSerializationProxy();
        }

        /// <summary>
        /// Constructor that determines what kind of stream this is.
        /// </summary>
        /// <param name="stream">A <see cref="Stream"/> or <see cref="IStream"/>.</param>
        public MultiAccessStream(object stream)
        {
            // A Stream is preferred when the object is both. Any other object leaves both fields
            // null, and then most members return 0, false or null and do nothing.
            if (stream is Stream tmpManagedStream)
            {
                this.managedStream = tmpManagedStream;
            }
            else if (stream is IStream tmpUnmanagedStream)
            {
                this.unmanagedStream = tmpUnmanagedStream;
            }
        }

        #endregion


        #region Override Stream

        /// <summary>
        /// See <see cref="Stream.CanRead"/>.
        /// </summary>
        public override bool CanRead
        {
            get
            {
                bool bRet = false;

                if (this.IsManaged)
                {
                    bRet = this.managedStream.CanRead;
                }
                else if (this.IsUnmanaged)
                {
                    bRet = true;
                }

                return bRet;
            }
        }

        /// <summary>
        /// See <see cref="Stream.CanSeek"/>.
        /// </summary>
        public override bool CanSeek
        {
            get
            {
                bool bRet = false;

                if (this.IsManaged)
                {
                    bRet = this.managedStream.CanSeek;
                }
                else if (this.IsUnmanaged)
                {
                    bRet = true;
                }

                return bRet;
            }
        }

        /// <summary>
        /// See <see cref="Stream.CanTimeout"/>.
        /// </summary>
        public override bool CanTimeout
        {
            get
            {
                bool bRet = false;

                if (this.IsManaged)
                {
                    bRet = this.managedStream.CanTimeout;
                }
                else if (this.IsUnmanaged)
                {
                }

                return bRet;
            }
        }

        /// <summary>
        /// See <see cref="Stream.CanWrite"/>.
        /// </summary>
        public override bool CanWrite
        {
            get
            {
                bool bRet = false;

                if (this.IsManaged)
                {
                    bRet = this.managedStream.CanWrite;
                }
                else if (this.IsUnmanaged)
                {
                    bRet = true;
                }

                return bRet;
            }
        }

        /// <summary>
        /// See <see cref="Stream.Length"/>.
        /// </summary>
        public override long Length
        {
            get
            {
                long lRet = 0; // Must not be -1.

                if (this.IsManaged)
                {
                    lRet = this.managedStream.Length;
                }
                else if (this.IsUnmanaged)
                {
                    // The no-name flag keeps COM from allocating a name string that would
                    // otherwise have to be freed.
                    this.unmanagedStream.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG statstg, StatFlagNoName);

                    lRet = statstg.cbSize;
                }

                return lRet;
            }
        }

        /// <summary>
        /// See <see cref="Stream.Position"/>.
        /// </summary>
        public override long Position
        {
            get
            {
                // Seeking 0 from Current reads the position without moving it.
                return this.Seek(0, System.IO.SeekOrigin.Current);
            }

            set
            {
                this.Seek(value, System.IO.SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// See <see cref="Stream.ReadTimeout"/>.
        /// </summary>
        public override int ReadTimeout
        {
            get
            {
                int nRet = 0;

                if (this.IsManaged)
                {
                    nRet = this.managedStream.ReadTimeout;
                }
                else if (this.IsUnmanaged)
                {
                }

                return nRet;
            }

            set
            {
                if (this.IsManaged)
                {
                    this.managedStream.ReadTimeout = value;
                }
                else if (this.IsUnmanaged)
                {
                }
            }
        }

        /// <summary>
        /// See <see cref="Stream.WriteTimeout"/>.
        /// </summary>
        public override int WriteTimeout
        {
            get
            {
                int nRet = 0;

                if (this.IsManaged)
                {
                    nRet = this.managedStream.WriteTimeout;
                }
                else if (this.IsUnmanaged)
                {
                }

                return nRet;
            }

            set
            {
                if (this.IsManaged)
                {
                    this.managedStream.WriteTimeout = value;
                }
                else if (this.IsUnmanaged)
                {
                }
            }
        }

        /// <summary>
        /// See <see cref="Stream.BeginRead(byte[], int, int, AsyncCallback, object)"/>.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns>The result of the asynchronous read.</returns>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            IAsyncResult asyncResult = null;

            if (this.IsManaged)
            {
                asyncResult = this.managedStream.BeginRead(buffer, offset, count, callback, state);
            }
            else if (this.IsUnmanaged)
            {
                // Only synchronous access is offered for a COM stream.
                throw new NotSupportedException("Async read not supported");
            }

            return asyncResult;
        }

        /// <summary>
        /// See <see cref="Stream.BeginWrite(byte[], int, int, AsyncCallback, object)"/>.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state.</param>
        /// <returns>The result of the asynchronous write.</returns>
        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            IAsyncResult asyncResult = null;

            if (this.IsManaged)
            {
                asyncResult = this.managedStream.BeginWrite(buffer, offset, count, callback, state);
            }
            else if (this.IsUnmanaged)
            {
                throw new NotSupportedException("Async write not supported");
            }

            return asyncResult;
        }

        /// <summary>
        /// See <see cref="Stream.Close()"/>.
        /// </summary>
        public override void Close()
        {
            base.Close();
        }

        /// <summary>
        /// See <see cref="Stream.EndRead(IAsyncResult)"/>.
        /// </summary>
        /// <param name="asyncResult">The result of an asynchronous read.</param>
        /// <returns>A count of the number of bytes read.</returns>
        public override int EndRead(IAsyncResult asyncResult)
        {
            int nRet = -1;

            if (this.IsManaged)
            {
                nRet = this.managedStream.EndRead(asyncResult);
            }
            else if (this.IsUnmanaged)
            {
                throw new NotSupportedException("Async not supported");
            }

            return nRet;
        }

        /// <summary>
        /// See <see cref="Stream.EndWrite(IAsyncResult)"/>.
        /// </summary>
        /// <param name="asyncResult">The result of an asynchronous write.</param>
        public override void EndWrite(IAsyncResult asyncResult)
        {
            if (this.IsManaged)
            {
                this.managedStream.EndWrite(asyncResult);
            }
            else if (this.IsUnmanaged)
            {
                throw new NotSupportedException("Async not supported");
            }
        }

        /// <summary>
        /// See <see cref="Stream.Flush()"/>.
        /// </summary>
        public override void Flush()
        {
            if (this.IsManaged)
            {
                this.managedStream.Flush();
            }
            else if (this.IsUnmanaged)
            {
                // 0 is the default commit mode.
                this.unmanagedStream.Commit(0);
            }
        }

        /// <summary>
        /// See <see cref="Stream.Read(byte[], int, int)"/>.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <returns>The number of bytes read.</returns>
        public unsafe override int Read(byte[] buffer, int offset, int count)
        {
            int nRet = 0;

            if (this.IsManaged)
            {
                nRet = this.managedStream.Read(buffer, offset, count);
            }
            else if (this.IsUnmanaged)
            {
                // IStream.Read always fills the buffer from its start, so a non-zero offset cannot
                // be honoured.
                if (offset != 0)
                {
                    throw new System.NotSupportedException("ConnectionStream: Only zero offset bytes are supported.");
                }

                var readBytes = 0;
                // readBytes is a stack local, so its address stays fixed for the call without
                // pinning.
                IntPtr pcbRead = new IntPtr(&readBytes);
                this.unmanagedStream.Read(buffer, count, pcbRead);
                nRet = readBytes; // Can't assign directly, because some unsafe code is used.
            }

            return nRet;
        }

        /// <summary>
        /// See <see cref="IStream.Read(byte[], int, IntPtr)"/>.
        /// </summary>
        /// <param name="pv">Byte array into which the bytes are being copied from the stream.</param>
        /// <param name="cb">The number of bytes to read from the stream.</param>
        /// <param name="pcbRead">A pointer to a variable that indicates where to store the actual number of bytes read from the stream. If pcbRead is NULL, the caller is not interested in the actual number of bytes read.</param>
        public unsafe void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            if (this.IsManaged)
            {
                // The bytes read are counted as the position change. The buffer is always filled
                // from index 0.
                long startPosition = this.managedStream.Position;
                this.managedStream.Read(pv, 0, cb);

                // A zero pointer means the caller does not want the count.
                if (pcbRead != IntPtr.Zero)
                {
                    *(int*)pcbRead.ToPointer() = (int)(this.managedStream.Position - startPosition);
                }
            }
            else if (this.IsUnmanaged)
            {
                this.unmanagedStream.Read(pv, cb, pcbRead);
            }
        }

        /// <summary>
        /// See <see cref="Stream.ReadByte()"/>.
        /// </summary>
        /// <returns>The byte, cast to an <see cref="int"/>, or -1 if reading from the end of the stream.</returns>
        public unsafe override int ReadByte()
        {
            int nRet = 0;

            if (this.IsManaged)
            {
                nRet = this.managedStream.ReadByte();
            }
            else if (this.IsUnmanaged)
            {
                byte[] buffer = new byte[1];
                int readBytes = 0;
                IntPtr pcbRead = new IntPtr(&readBytes);
                this.unmanagedStream.Read(buffer, 1, pcbRead);

                // No bytes read means end of stream, reported as -1 as the Stream contract
                // requires.
                if (readBytes == 0)
                {
                    nRet = -1;
                }
                else
                {
                    nRet = buffer[0];
                }
            }

            return nRet;
        }

        /// <summary>
        /// See <see cref="Stream.Seek(long, SeekOrigin)"/>.
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="origin">The seek origin.</param>
        /// <returns>See <see cref="Stream.Seek(long, SeekOrigin)"/>.</returns>
        public unsafe override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            long lRet = 0;

            if (this.IsManaged)
            {
                lRet = this.managedStream.Seek(offset, origin);
            }
            else if (this.IsUnmanaged)
            {
                // lRet is a stack local, so it can take the new position without pinning.
                IntPtr plibNewPosition = new IntPtr(&lRet);
                // SeekOrigin Begin, Current and End have the same values, 0, 1 and 2, as the COM
                // seek origins, so the cast maps them directly.
                this.unmanagedStream.Seek(offset, (int)origin, plibNewPosition);
            }

            return lRet;
        }

        /// <summary>
        /// See <see cref="IStream.Seek(long, int, IntPtr)"/>.
        /// </summary>
        /// <param name="dlibMove">The displacement to be added to the location indicated by the dwOrigin parameter. If dwOrigin is STREAM_SEEK_SET, this is interpreted as an unsigned value rather than a signed value.</param>
        /// <param name="dwOrigin">The origin for the displacement specified in dlibMove. The origin can be the beginning of the file, the current seek pointer, or the end of the file.</param>
        /// <param name="plibNewPosition">A pointer to the location where this method writes the value of the new seek pointer from the beginning of the stream.</param>
        public unsafe void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            if (this.IsManaged)
            {
                // The COM origin is cast back to SeekOrigin using the same 0, 1, 2 mapping.
                this.managedStream.Seek(dlibMove, ((System.IO.SeekOrigin)dwOrigin));

                if (plibNewPosition != IntPtr.Zero)
                {
                    *(long*)plibNewPosition.ToPointer() = this.managedStream.Position;
                }
            }
            else if (this.IsUnmanaged)
            {
                this.unmanagedStream.Seek(dlibMove, dwOrigin, plibNewPosition);
            }
        }

        /// <summary>
        /// See <see cref="Stream.SetLength(long)"/>.
        /// </summary>
        /// <param name="value">The new length.</param>
        public override void SetLength(long value)
        {
            if (this.IsManaged)
            {
                this.managedStream.SetLength(value);
            }
            else if (this.IsUnmanaged)
            {
                this.unmanagedStream.SetSize(value);
            }
        }

        /// <summary>
        /// See <see cref="Stream.Write(byte[], int, int)"/>.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (this.IsManaged)
            {
                this.managedStream.Write(buffer, offset, count);
            }
            else if (this.IsUnmanaged)
            {
                if (offset != 0)
                {
                    throw new System.NotSupportedException("ConnectionStream: Only zero offset bytes are supported.");
                }

                // The number of bytes written is not requested.
                unmanagedStream.Write(buffer, count, IntPtr.Zero);
            }
        }

        /// <summary>
        /// See <see cref="IStream.Write(byte[], int, IntPtr)"/>.
        /// </summary>
        /// <param name="pv">A pointer to the buffer which the bytes will be written from.</param>
        /// <param name="cb">The number of bytes to be written to the stream.</param>
        /// <param name="pcbWritten">A pointer to a ULONG variable that receives the actual number of bytes written to the stream.</param>
        public unsafe void Write(byte[] pv, int cb, IntPtr pcbWritten /* Pointer to Int32 */)
        {
            if (this.IsManaged)
            {
                // The bytes written are counted as the position change.
                long startPosition = this.managedStream.Position;
                this.managedStream.Write(pv, 0, cb);

                if (pcbWritten != IntPtr.Zero)
                {
                    *(int*)pcbWritten.ToPointer() = (int)(this.managedStream.Position - startPosition);
                }
            }
            else if (this.IsUnmanaged)
            {
                this.unmanagedStream.Write(pv, cb, pcbWritten);
            }
        }

        /// <summary>
        /// See <see cref="Stream.WriteByte(byte)"/>.
        /// </summary>
        /// <param name="value">The byte to write to the stream.</param>
        public unsafe override void WriteByte(byte value)
        {
            if (this.IsManaged)
            {
                this.managedStream.WriteByte(value);
            }
            else if (this.IsUnmanaged)
            {
                byte[] buffer = new byte[1];
                buffer[0] = value;
                this.unmanagedStream.Write(buffer, 1, IntPtr.Zero);
            }
        }

        /// <summary>
        /// See <see cref="Stream.CreateWaitHandle()"/>
        /// </summary>
        /// <returns> Always <see langword="null" /> in this class.</returns>
        [Obsolete("CreateWaitHandle will be removed eventually.  Please use \"new ManualResetEvent(false)\" instead.")]
        protected override WaitHandle CreateWaitHandle()
        {
            throw new NotSupportedException("CreateWaitHandle");
        }

        /// <summary>
        /// See <see cref="Stream.Dispose(bool)"/>.
        /// Use this method to close the stream.
        /// </summary>
        /// <param name="disposing">Indicates whether the method is called by the <see cref="Stream.Dispose()"/> method (which indicates managed and unmanaged objects should be released and freed), or whether the method was called by the garbage collector (where only unmanaged objects need to be freed.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposing also disposes the wrapped managed stream, including one passed in by the
            // caller. A wrapped IStream is not released here.
            if (this.IsManaged)
            {
                this.managedStream.Dispose();
                base.Dispose(disposing);
            }
            else if (this.IsUnmanaged)
            {
            }
        }

        #endregion


        #region Implement IStream (Unsupported methods)

        /// <summary>
        /// Not supported.
        /// </summary>
        public void Clone(out IStream ppstm)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Calls <see cref="Stream.Flush()"/> or <see cref="IStream.Commit(Int32)"/>.
        /// </summary>
        public void Commit(Int32 grfCommitFlags)
        {
            if (this.IsManaged)
            {
                this.managedStream.Flush();
            }
            else if (this.IsUnmanaged)
            {
                this.unmanagedStream.Commit(grfCommitFlags);
            }
        }

        /// <summary>
        /// Not supported.
        /// Implements <see cref="IStream.CopyTo(IStream, Int64, IntPtr, IntPtr)"/>.
        /// </summary>
        public void CopyTo(IStream pstm, Int64 cb, IntPtr pcbRead /* Pointer to UInt64 */, IntPtr pcbWritten /* Pointer to UInt64 */)
        {
            // Only a wrapped COM stream can copy to another IStream.
            if (this.IsManaged)
            {
                throw new NotSupportedException();
            }
            else if (this.IsUnmanaged)
            {
                this.unmanagedStream.CopyTo(pstm, cb, pcbRead, pcbWritten);
            }
        }

        /// <summary>
        /// Implements <see cref="IStream.LockRegion(Int64, Int64, Int32)"/>.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public void LockRegion(long libOffset, Int64 cb, Int32 dwLockType)
        {
            if (this.IsManaged)
            {
                throw new NotSupportedException();
            }
            else if (this.IsUnmanaged)
            {
                this.unmanagedStream.LockRegion(libOffset, cb, dwLockType);
            }
        }

        /// <summary>
        /// Implements <see cref="IStream.Revert()"/>.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public void Revert()
        {
            if (this.IsManaged)
            {
                throw new NotSupportedException();
            }
            else if (this.IsUnmanaged)
            {
                this.unmanagedStream.Revert();
            }
        }

        /// <summary>
        /// Implements <see cref="IStream.SetSize(Int64)"/>.
        /// </summary>
        public void SetSize(long libNewSize)
        {
            if (this.IsManaged)
            {
                this.managedStream.SetLength(libNewSize);
            }
            else if (this.IsUnmanaged)
            {
                this.unmanagedStream.SetSize(libNewSize);
            }
        }

        /// <summary>
        /// Implements <see cref="IStream.Stat(out STATSTG, int)"/>.
        /// </summary>
        /// <param name="pstatstg"></param>
        /// <param name="grfStatFlag"></param>
        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            // A managed instance returns only its size, the length of the managed stream.
            pstatstg = new STATSTG { cbSize = this.IsManaged ? this.managedStream.Length : 0 };

            if (this.IsUnmanaged)
            {
                this.unmanagedStream.Stat(out pstatstg, grfStatFlag);
            }
        }

        /// <summary>
        /// Implements <see cref="IStream.UnlockRegion(Int64, Int64, int)"/>.
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public void UnlockRegion(long libOffset, Int64 cb, Int32 dwLockType)
        {
            if (this.IsManaged)
            {
                throw new NotSupportedException();
            }
            else if (this.IsUnmanaged)
            {
                this.unmanagedStream.UnlockRegion(libOffset, cb, dwLockType);
            }
        }

        #endregion

        #region Implement ISerializable

        /// <summary>
        /// Implementation of <see cref="ISerializable.GetObjectData(SerializationInfo, StreamingContext)"/>.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Both fields are written even when null. The keys must match the deserialization
            // constructor.
            info.AddValue("m_ManagedStream", managedStream);
            info.AddValue("m_UnmanagedStream", unmanagedStream);
        }
        #endregion


        /// <summary>
        /// Determines if this instance uses a <see cref="Stream"/> or <see cref="IStream"/>
        /// internally.
        /// </summary>
        private bool IsManaged
        {
            // Every member checks IsManaged first, so the managed stream wins if both fields are
            // set.
            get { return this.managedStream != null; }
        }

        /// <summary>
        /// Determines if this instance uses a <see cref="IStream"/> or <see cref="Stream"/>
        /// internally.
        /// </summary>
        private bool IsUnmanaged
        {
            get { return this.unmanagedStream != null; }
        }
    }
}

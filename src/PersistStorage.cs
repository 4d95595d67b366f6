/*
 * Wraps COM structured storage for reading and writing properties. PropExchange keeps two stacks:
 * storages, whose last entry is the current container, and streams, whose last entry is what
 * Stream returns. PropExchangeStructured pushes onto these stacks through CreateSubStorage and
 * CreateStream and pops from them through CloseSubStorage and CloseStream, so each open must be
 * matched by its close in reverse order. PropExchangeStraight instead holds a single stream and
 * leaves most base operations as no-ops. StreamImpl adapts an IStream to System.IO.Stream so .NET
 * readers and writers can use it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Xml.Serialization;
using System.IO;

namespace torneTec.Visualization.Layouter
{
	public abstract class PropExchange
	{
		public enum STORAGE_OPEN_MODE
		{
			STORAGE_OPEN,
			STORAGE_CREATE
		};

		/// <summary>
		/// The stacks are created only when a storage is given, and that root storage stays at the
		/// bottom of the storage stack.
		/// </summary>
		public PropExchange(IStorage pStorage)
		{
			if (pStorage != null)
			{
				m_listStorages = new List<IStorage>();
				m_listStreams = new List<StreamStruct>();
				m_listStorages.Add(pStorage);
			}
		}

		/// <summary>
		/// Reports success without opening anything; PropExchangeStructured overrides it to push a
		/// real stream.
		/// </summary>
		public virtual bool CreateStream(string tcharName, STORAGE_OPEN_MODE om)
		{
			return true;
		}

		public IStream Stream
		{
			// Reads the top of the stream stack, so it throws when no stream has been pushed.
			get { return m_listStreams[m_listStreams.Count - 1].m_piStream; }
		}

		internal virtual bool CreateSubStorage(string tcharName, STORAGE_OPEN_MODE om)
		{
			return true;
		}

		internal virtual void CloseSubStorage(bool bLoad)
		{
		}

		internal virtual void CloseStream()
		{
		}

		internal virtual void CloseAll()
		{
		}

		/// <summary>
		/// Enumerates the current (innermost) storage one entry at a time into a new 255-slot array
		/// and returns how many entries were fetched; only that many leading slots are meaningful.
		/// </summary>
		internal int EnumElements(ref System.Runtime.InteropServices.ComTypes.STATSTG[] ppStatStg)
		{
			int ret = 0;
			IntPtr reserved = IntPtr.Zero;
			IEnumSTATSTG enumStatstg = null;
			m_listStorages[m_listStorages.Count - 1].EnumElements(0, reserved, 0, ref enumStatstg);
			if (enumStatstg != null)
			{
				uint fetched = 0;
				System.Runtime.InteropServices.ComTypes.STATSTG[] element = new System.Runtime.InteropServices.ComTypes.STATSTG[1];
				ppStatStg = new System.Runtime.InteropServices.ComTypes.STATSTG[255];
				do
				{
					enumStatstg.Next(1, element, out fetched);
					ppStatStg[ret] = element[0];
					// fetched becomes 0 once the enumerator is exhausted, which ends the loop, and
					// the 255 limit keeps ret inside the array.
					ret += (int)fetched;
				}
				while (fetched > 0 && ret < 255);
			}

			return ret;
		}

		/// <summary>
		/// A value type, so adding m_sStream to a list stores a copy, and later edits to m_sStream
		/// do not change entries already pushed.
		/// </summary>
		protected struct StreamStruct
		{
			internal IStream m_piStream;
			internal UInt32 m_lDataSize;
			internal UInt32 m_lActPos;
			internal bool readOnly;
		}

		/// <summary>
		/// Scratch entry, filled in before it is pushed and overwritten with the entry that
		/// CloseStream pops.
		/// </summary>
		protected StreamStruct m_sStream;
		protected List<IStorage> m_listStorages;
		protected List<StreamStruct> m_listStreams;
	}

	public class PropExchangeStraight : PropExchange
	{
		public PropExchangeStraight(IStream stream) : base(null)
		{
			m_sStream.m_piStream = stream;
			m_sStream.m_lActPos = 0;
			m_sStream.m_lDataSize = 0;
			m_sStream.readOnly = false;
			m_listStreams = new List<StreamStruct>();
			m_listStreams.Add(m_sStream);
		}

		public PropExchangeStraight()  : base(null)
		{
			IStream stream = null;
			// Passing a zero handle asks for a new memory block, and true frees that memory when
			// the stream is released.
			Win32.CreateStreamOnHGlobal(IntPtr.Zero, true, out stream);
			m_sStream.m_piStream = stream;
			m_sStream.m_lActPos = 0;
			m_sStream.m_lDataSize = 0;
			m_sStream.readOnly = false;
			m_listStreams = new List<StreamStruct>();
			m_listStreams.Add(m_sStream);
		}

		internal override void CloseAll()
		{
			// Only the single stream pushed by a constructor is dropped; the COM stream is not
			// released here.
			if (m_listStreams.Count == 1)
			{
				m_listStreams.RemoveAt(0);
			}
		}
	}

	public class PropExchangeStructured : PropExchange
	{
		public PropExchangeStructured(IStorage storage) : base(storage)
		{
		}

		public override bool CreateStream(string tcharName, STORAGE_OPEN_MODE om)
		{
			bool bSuccess = false;
			if (m_listStorages.Count > 0)
			{
				IStream stream = null;
			    IntPtr tReserved = IntPtr.Zero; 
				switch (om)
				{
				case STORAGE_OPEN_MODE.STORAGE_OPEN:
					// Opened streams are marked read-only on the scratch entry before it is pushed
					// below.
					m_listStorages[m_listStorages.Count - 1].OpenStream(tcharName, tReserved, Win32.STGM_READ | Win32.STGM_SHARE_EXCLUSIVE, 0, out stream);
					m_sStream.readOnly = true;
					break;
				case STORAGE_OPEN_MODE.STORAGE_CREATE:
					// STGM_CREATE | STGM_READWRITE | STGM_SHARE_EXCLUSIVE
					m_listStorages[m_listStorages.Count - 1].CreateStream(tcharName, 0x1012u, 0, 0, out stream);
					m_sStream.readOnly = false;
					break;
				}
				// A failed open or create leaves both stacks unchanged and returns false.
				if (stream != null)
				{
					m_sStream.m_piStream = stream;
					m_sStream.m_lActPos = 0;
					m_sStream.m_lDataSize = 0;
					m_listStreams.Add(m_sStream);
					bSuccess = true;
				}
			}
			return bSuccess;
		}

		internal override bool CreateSubStorage(string tcharName, STORAGE_OPEN_MODE om)
		{
			bool bSuccess = false;
			if (m_listStorages.Count > 0)
			{
				IStorage storage = null;
				IStorage receivedStorage = null;
				IntPtr tReserved = IntPtr.Zero;
				switch (om)
				{
				case STORAGE_OPEN_MODE.STORAGE_OPEN:
					m_listStorages[m_listStorages.Count - 1].OpenStorage(tcharName, receivedStorage, Win32.STGM_READ | Win32.STGM_SHARE_EXCLUSIVE, tReserved, 0, out storage);
					break;
				case STORAGE_OPEN_MODE.STORAGE_CREATE:
					// STGM_CREATE | STGM_READWRITE | STGM_SHARE_EXCLUSIVE
					m_listStorages[m_listStorages.Count - 1].CreateStorage(tcharName, 0x1012u, 0, 0, out storage);
					break;
				}

				if (storage != null)
				{
					// The new storage becomes the current one, so later streams and sub-storages
					// go inside it until CloseSubStorage pops it.
					m_listStorages.Add(storage);
					bSuccess = true;
				}
			}
			return bSuccess;
		}

		internal override void CloseSubStorage(bool bLoad)
		{
			// The root storage at index 0 is never popped here.
			if (m_listStorages.Count > 1)
			{
				// Changes are committed only when saving, before the reference is released.
				if (!bLoad)
				{
					try
					{
						m_listStorages[m_listStorages.Count - 1].Commit(0);
					}
					catch (COMException)
					{
						// not all storages are writable ...
					}
				}
				Marshal.ReleaseComObject(m_listStorages[m_listStorages.Count - 1]);
				m_listStorages.RemoveAt(m_listStorages.Count - 1);
			}
		}

		internal override void CloseStream()
		{
			if (m_listStorages.Count > 0)
			{
				// Pops the top stream into the scratch entry, then commits it and releases its COM
				// reference.
				this.m_sStream = m_listStreams[m_listStreams.Count - 1];
				m_listStreams.RemoveAt(m_listStreams.Count - 1);
				m_sStream.m_piStream.Commit(0);
				Marshal.ReleaseComObject(m_sStream.m_piStream);
			}
		}
	}

    // System.IO.Stream implementation to use with IStream
    public class StreamImpl : System.IO.Stream
    {
        /// <summary>
        /// Construct a new streamImpl wrapper around the provided native stream
        /// </summary>
        /// <param name="stream"></param>
        public StreamImpl(IStream stream)
        {
            // Rejecting null here lets every other member read a null originalStream as meaning
            // the wrapper was closed.
            if (stream != null)
            {
                this.originalStream = stream;
            }
            else
            {
                throw new ArgumentNullException("stream");
            }
        }

        /// <summary>
        /// Gets the underlying native stream
        /// </summary>
        public IStream UnderlyingStream
        {
            get { return this.originalStream; }
        }

        public override unsafe int Read(byte[] buffer, int offset, int count)
        {
            if (this.originalStream == null)
            {
                throw new ObjectDisposedException("originalStream");
            }

            if (offset != 0)
            {
                // we cannot read into the middle of our array.
                throw new NotSupportedException("Only a zero offset is supported.");
            }

            int bytesRead = 0;
            // The native Read writes the byte count through this pointer to a local, which is why
            // the method is unsafe.
            IntPtr pcbRead = new IntPtr(&bytesRead);

            // For example, asking for 100 bytes when 40 remain returns 40, and 0 means the end of
            // the stream.
            this.originalStream.Read(buffer, count, pcbRead);

            return bytesRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (this.originalStream == null)
            {
                throw new ObjectDisposedException("originalStream");
            }

            if (offset != 0)
            {
                // we cannot write from the middle of our array.
                throw new NotSupportedException("Only a zero offset is supported.");
            }

            // A zero pointer means the native stream does not report how many bytes were written.
            this.originalStream.Write(buffer, count, IntPtr.Zero);
        }

        public override unsafe long Seek(long offset, SeekOrigin origin)
        {
            if (this.originalStream == null)
            {
                throw new ObjectDisposedException("originalStream");
            }

            long newPosition = 0;
            IntPtr pNewPosition = new IntPtr(&newPosition);
            // The SeekOrigin values Begin, Current and End (0, 1, 2) match the native seek
            // origins, so the cast passes them straight through.
            this.originalStream.Seek(offset, (int)origin, pNewPosition);
            return newPosition;
        }

        public override long Length
        {
            get 
            {
                if (this.originalStream == null)
                {
                    throw new ObjectDisposedException("originalStream");
                }

                System.Runtime.InteropServices.ComTypes.STATSTG stat;
                // The no-name flag keeps Stat from allocating the element name, since only the
                // size is read.
                this.originalStream.Stat(out stat, (int)Win32.STATFLAG.STATFLAG_NONAME);
                return stat.cbSize;
            }
        }

        public override long Position
        {
            // Seeking zero bytes from the current point returns the position without moving it.
            get { return Seek(0, SeekOrigin.Current); }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override void SetLength(long value)
        {
            if (this.originalStream == null)
            {
                throw new ObjectDisposedException("originalStream");
            }

            this.originalStream.SetSize(value);
        }

        public override void Close()
        {
            if (this.originalStream != null)
            {
                // Only drops the reference, without releasing the COM object; afterwards members
                // that check the field throw ObjectDisposedException.
                this.originalStream = null;
                System.GC.SuppressFinalize(this);
            }
        }

        public override void Flush()
        {
            this.originalStream.Commit(0);
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return true; }
        }
    
        private IStream originalStream = null;
    }
}

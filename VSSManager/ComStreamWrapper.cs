/*
 * Adapts a COM IStream to a read-only, forward-only Stream: Read forwards to IStream.Read, length,
 * position, seek and write throw NotSupportedException, and Dispose releases the COM object once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Dalvonia.VSSManager
{
	/// <summary>
	/// A read-only Stream over a COM IStream (the stream SHCreateStreamOnFile hands back).
	/// </summary>
	public class ComStreamWrapper : Stream
	{
		#region Members

		private IStream m_oStream;

		#endregion

		public ComStreamWrapper(IStream stream)
		{
			m_oStream = stream;
		}

		/// <summary>
		/// Readable until Dispose clears the stream.
		/// </summary>
		public override bool CanRead { get { return m_oStream != null; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

		public override int Read(byte[] buffer, int offset, int count)
		{
			// With offset 0 the read lands straight in buffer; otherwise a count-sized scratch
			// array is filled and its nRead bytes are copied to buffer at offset.
			byte[] bytes = (offset == 0) ? buffer : new byte[count];
			// IStream.Read reports the byte count through a native pointer, so four unmanaged
			// bytes receive it and the finally block frees them.
			IntPtr pRead = Marshal.AllocHGlobal(sizeof(int));
			try
			{
				m_oStream.Read(bytes, count, pRead);
				int nRead = Marshal.ReadInt32(pRead);
				if (offset != 0)
				{
					Array.Copy(bytes, 0, buffer, offset, nRead);
				}
				return nRead;
			}
			finally
			{
				Marshal.FreeHGlobal(pRead);
			}
		}

		public override void Flush()
		{
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && m_oStream != null)
			{
				if (Marshal.IsComObject(m_oStream))
				{
					Marshal.ReleaseComObject(m_oStream);
				}
				else if (m_oStream is IDisposable)
				{
					((IDisposable)m_oStream).Dispose();
				}
				// Cleared so a second Dispose skips the release and CanRead turns false.
				m_oStream = null;
			}
			base.Dispose(disposing);
		}
	}
}

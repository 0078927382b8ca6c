// Stand-in for the Windows shell call SHCreateStreamOnFile (shlwapi.dll), which this machine
// lacks: it opens the file for reading, deny-write, as a managed IStream over a FileStream, so
// the hybrid copy (CopyHybridFileEx) and the forced-VSS hash, both read through ComStreamWrapper,
// run here. A failure throws the IO exception where the shell call would return a failing HRESULT.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DalvoniaSharedLib
{
	public static class SharedWin32
	{
		/// <summary>
		/// Its callers pass STGM_READ | STGM_SHARE_DENY_WRITE, the one mode opened here.
		/// </summary>
		public static void SHCreateStreamOnFile(string fileName, uint mode, ref IStream stream)
		{
			stream = new FileIStream(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read));
		}

		/// <summary>
		/// The IStream the stand-in hands back: ComStreamWrapper reads it and disposes it, closing the file.
		/// </summary>
		private sealed class FileIStream : IStream, IDisposable
		{
			private FileStream m_fsFile;

			public FileIStream(FileStream fsFile)
			{
				m_fsFile = fsFile;
			}

			public void Read(byte[] pv, int cb, IntPtr pcbRead)
			{
				int nRead = m_fsFile.Read(pv, 0, cb);
				if (pcbRead != IntPtr.Zero)
				{
					Marshal.WriteInt32(pcbRead, nRead);
				}
			}

			public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
			public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw new NotSupportedException(); }
			public void SetSize(long libNewSize) { throw new NotSupportedException(); }
			public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
			public void Commit(int grfCommitFlags) { throw new NotSupportedException(); }
			public void Revert() { throw new NotSupportedException(); }
			public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
			public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
			public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) { throw new NotSupportedException(); }
			public void Clone(out IStream ppstm) { throw new NotSupportedException(); }

			public void Dispose()
			{
				if (m_fsFile != null)
				{
					m_fsFile.Dispose();
					m_fsFile = null;
				}
			}
		}
	}
}

// Stand-in for the Windows shell call SHCreateStreamOnFile (shlwapi.dll), which this machine
// lacks: it opens the file as a managed IStream over a FileStream, so the hybrid copy
// (CopyHybridFileEx) and the hash plugin's read of files forced to VSS, both through
// ComStreamWrapper, run here. A failure throws the IO exception where the shell call would
// return a failing HRESULT.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DalvoniaSharedLib
{
	public static class SharedWin32
	{
		#region STGM flags

		private const uint STGM_WRITE = 0x00000001;
		private const uint STGM_READWRITE = 0x00000002;
		private const uint STGM_SHARE_EXCLUSIVE = 0x00000010;
		private const uint STGM_SHARE_DENY_WRITE = 0x00000020;
		private const uint STGM_SHARE_DENY_READ = 0x00000030;
		private const uint STGM_CREATE = 0x00001000;

		#endregion

		public static void SHCreateStreamOnFile(string fileName, uint mode, ref IStream stream)
		{
			FileAccess access = FileAccess.Read;
			if ((mode & STGM_READWRITE) != 0)
			{
				access = FileAccess.ReadWrite;
			}
			else if ((mode & STGM_WRITE) != 0)
			{
				access = FileAccess.Write;
			}

			FileShare share = FileShare.ReadWrite;
			switch (mode & 0x70)
			{
				case STGM_SHARE_EXCLUSIVE: share = FileShare.None; break;
				case STGM_SHARE_DENY_WRITE: share = FileShare.Read; break;
				case STGM_SHARE_DENY_READ: share = FileShare.Write; break;
			}

			FileMode fileMode = ((mode & STGM_CREATE) != 0) ? FileMode.Create : FileMode.Open;
			stream = new FileIStream(new FileStream(fileName, fileMode, access, share));
		}

		/// <summary>
		/// The IStream the stand-in hands back; ComStreamWrapper disposes it, closing the file.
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

			public void Write(byte[] pv, int cb, IntPtr pcbWritten)
			{
				m_fsFile.Write(pv, 0, cb);
				if (pcbWritten != IntPtr.Zero)
				{
					Marshal.WriteInt32(pcbWritten, cb);
				}
			}

			public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
			{
				long lPosition = m_fsFile.Seek(dlibMove, (SeekOrigin)dwOrigin);
				if (plibNewPosition != IntPtr.Zero)
				{
					Marshal.WriteInt64(plibNewPosition, lPosition);
				}
			}

			public void SetSize(long libNewSize)
			{
				m_fsFile.SetLength(libNewSize);
			}

			public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
			{
				byte[] buffer = new byte[81920];
				long lTotal = 0;
				int nRead;
				while (lTotal < cb && (nRead = m_fsFile.Read(buffer, 0, (int)Math.Min(buffer.Length, cb - lTotal))) > 0)
				{
					pstm.Write(buffer, nRead, IntPtr.Zero);
					lTotal += nRead;
				}
				if (pcbRead != IntPtr.Zero)
				{
					Marshal.WriteInt64(pcbRead, lTotal);
				}
				if (pcbWritten != IntPtr.Zero)
				{
					Marshal.WriteInt64(pcbWritten, lTotal);
				}
			}

			public void Commit(int grfCommitFlags)
			{
				m_fsFile.Flush();
			}

			public void Revert()
			{
				throw new NotSupportedException("A file stream is not transacted");
			}

			public void LockRegion(long libOffset, long cb, int dwLockType)
			{
				m_fsFile.Lock(libOffset, cb);
			}

			public void UnlockRegion(long libOffset, long cb, int dwLockType)
			{
				m_fsFile.Unlock(libOffset, cb);
			}

			public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
			{
				pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
				pstatstg.type = 2; // STGTY_STREAM
				pstatstg.cbSize = m_fsFile.Length;
				if ((grfStatFlag & 1) == 0) // STATFLAG_NONAME not set
				{
					pstatstg.pwcsName = m_fsFile.Name;
				}
			}

			public void Clone(out IStream ppstm)
			{
				throw new NotSupportedException("Clone is not supported by a file stream");
			}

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

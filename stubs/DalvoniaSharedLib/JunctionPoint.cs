// Stand-in for the Windows reparse-point API (DeviceIoControl FSCTL_GET_REPARSE_POINT), which this
// machine lacks: junctions are symbolic links here, read with the C library's readlink.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DalvoniaSharedLib
{
	/// <summary>
	/// Reparse points (junctions) of folders.
	/// </summary>
	public static class JunctionPoint
	{
		[DllImport("libc", SetLastError = true)]
		private static extern int readlink(string path, byte[] buf, int bufsiz);

		/// <summary>
		/// The full path the junction points to; null (or an IOException with bThrow) when the
		/// path is not one.
		/// </summary>
		public static string GetTarget(string junctionPoint, bool bThrow)
		{
			string sLink = junctionPoint.TrimEnd(Path.DirectorySeparatorChar);
			byte[] buffer = new byte[4096];
			int nLength = readlink(sLink, buffer, buffer.Length);
			if (nLength < 0)
			{
				if (bThrow)
					throw new IOException("Not a junction point: " + junctionPoint + " (error " + Marshal.GetLastWin32Error() + ")");
				return null;
			}
			string sTarget = Encoding.UTF8.GetString(buffer, 0, nLength);
			return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sLink), sTarget));
		}

		/// <summary>
		/// False when the junction's target cannot be listed (a dangling or virtual path).
		/// </summary>
		public static bool IsReparsePointAccessible(string path)
		{
			try
			{
				Directory.GetFileSystemEntries(path);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}

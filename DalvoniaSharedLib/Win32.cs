using System;
using System.IO;

namespace DalvoniaSharedLib
{
	/// <summary>
	/// The path helpers of the Windows shell and disk calls, written in managed code.
	/// </summary>
	public static class Win32
	{
		/// <summary>
		/// Free bytes on the volume holding the path: the mounted volume with the longest root that
		/// starts the full path. A path on no known volume throws DirectoryNotFoundException.
		/// </summary>
		public static ulong GetFreeSpaceFromPath(string path)
		{
			string sFullPath = Path.GetFullPath(path).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
			DriveInfo oBest = null;
			int nBestLength = -1;
			foreach (DriveInfo oDrive in DriveInfo.GetDrives())
			{
				string sRoot = oDrive.RootDirectory.FullName.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
				if (sRoot.Length > nBestLength && sFullPath.StartsWith(sRoot, StringComparison.OrdinalIgnoreCase) && oDrive.IsReady)
				{
					oBest = oDrive;
					nBestLength = sRoot.Length;
				}
			}
			if (oBest == null)
			{
				throw new DirectoryNotFoundException("No volume holds " + path);
			}
			return (ulong)oBest.AvailableFreeSpace;
		}

		/// <summary>
		/// True for a network path: \\server\share (or //server/share) and \\?\UNC\server\share.
		/// </summary>
		public static bool PathIsUNC(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return false;
			}
			string sPath = path.Replace('/', '\\');
			if (sPath.StartsWith(@"\\?\"))
			{
				return sPath.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase);
			}
			return sPath.StartsWith(@"\\");
		}
	}
}

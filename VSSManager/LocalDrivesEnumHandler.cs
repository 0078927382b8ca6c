using System;
using System.Collections.Generic;
using System.IO;
using Dalvonia.CommonTypes;

namespace VSSManager
{
	/// <summary>
	/// The machine's drives (mount points) and whether each is local: every drive but network
	/// ones. A path on no listed drive (a UNC share) is not local.
	/// </summary>
	public static class LocalDrivesEnumHandler
	{
		public static bool IsEnumerating;
		public static bool IsListLoaded;
		private static Dictionary<string, bool> m_dicDrives = new Dictionary<string, bool>();

		public static bool IsDriveLocal(string sPath)
		{
			if (!IsListLoaded)
			{
				LoadLocalDrivesList();
			}
			string sFullPath = Path.GetFullPath(sPath);
			string sBestRoot = null;
			bool bLocal = false;
			lock (m_dicDrives)
			{
				foreach (KeyValuePair<string, bool> drive in m_dicDrives)
				{
					// The longest root the path starts with is its drive (a mount point inside
					// another drive wins over it).
					if (sFullPath.StartsWith(drive.Key, StringComparison.OrdinalIgnoreCase) && (sBestRoot == null || drive.Key.Length > sBestRoot.Length))
					{
						sBestRoot = drive.Key;
						bLocal = drive.Value;
					}
				}
			}
			return bLocal;
		}

		public static void LoadLocalDrivesList()
		{
			IsEnumerating = true;
			try
			{
				lock (m_dicDrives)
				{
					m_dicDrives.Clear();
					foreach (DriveInfo drive in DriveInfo.GetDrives())
					{
						m_dicDrives[drive.RootDirectory.FullName] = drive.DriveType != DriveType.Network && drive.DriveType != DriveType.NoRootDirectory;
					}
				}
				IsListLoaded = true;
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogException("LocalDrivesEnumHandler ... failed to enumerate drives", ex);
			}
			finally
			{
				IsEnumerating = false;
			}
		}
	}
}

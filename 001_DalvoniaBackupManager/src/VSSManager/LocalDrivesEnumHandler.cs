using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace VSSManager
{
	public static class LocalDrivesEnumHandler
	{
		public static bool IsEnumerating;
		public static bool IsListLoaded;
		public static bool IsDriveLocal(string sPath)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public static void LoadLocalDrivesList()
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
	}
}

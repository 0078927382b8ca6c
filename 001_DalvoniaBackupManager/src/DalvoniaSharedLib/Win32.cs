using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public static class Win32
	{
		public static ulong GetFreeSpaceFromPath(string path)
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
		public static bool PathIsUNC(string path)
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
	}
}

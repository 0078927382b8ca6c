// Stand-in: TODO describe.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public static class SharedWin32
	{
		public static void SHCreateStreamOnFile(string fileName, uint mode, ref IStream stream)
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public static class StaticHelpers
	{
		public static bool VerifyNormalCopyResult(string source, string destination)
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
	}
}

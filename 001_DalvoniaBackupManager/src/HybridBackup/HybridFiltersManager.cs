using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.HybridBackup
{
	public class HybridFiltersManager
	{
		public HybridFiltersManager()
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
		public void Init()
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
		public bool IsFileIncludedInHybrid(string sPath)
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.CommonTypes
{
	public class Scanner
	{

		public class GlobalRuleObj
		{
		}

		public class ScanOptions
		{
			public ScanOptions()
			{
				throw new NotImplementedException("Scanning and the backup list");
			}
			public bool m_bAllowNonLocalDrives;
			public void AddGlobalRules(List<Scanner.GlobalRuleObj> rules)
			{
				throw new NotImplementedException("Scanning and the backup list");
			}
			public void CreateExcludedPathsList()
			{
				throw new NotImplementedException("Scanning and the backup list");
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.CommonTypes
{
	public class SearchDir
	{
		public SearchDir(string sPath, BackupList backupList)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public Scanner.ScanOptions oScanOption;
		public void StartSearching(bool b)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
	}
}

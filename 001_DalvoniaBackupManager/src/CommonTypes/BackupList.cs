using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.CommonTypes
{
	public class BackupList
	{
		public BackupList()
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public bool bBackupListLimitReached;
		public ManualResetEvent eventWaitForBulkProcessing;
		public int nMaxEntriesSize;
		public bool AddEntry(FileSystemInfo fsi, bool b, PendingReason reason)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public void DeleteDumpData()
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public void DumpToDisk()
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public BackupItem FetchFirst()
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public BackupItem FetchNextWithReason(out PendingReason reason)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public BackupItem GetAt(int index, out PendingReason reason)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public int GetCount()
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public bool LoadFromDisk()
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public void RemoveEntry(FileSystemInfo fsi)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public void UpateEntryPath(string sNewPath, string sOldPath, PendingReason reason)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
	}
}

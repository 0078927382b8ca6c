using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.HybridBackup
{
	public class HybridDBManager
	{
		public HybridDBManager(string sDBPath)
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
		public void CheckInitWriters()
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
		public void ConnectDB()
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
		public void CreateDB()
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
		public void DeleteFile(long fileId)
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
		public void DisconnectDB()
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
		public void ForceCommitTransactions(bool b)
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
		public void GetTotalSize(out ulong size)
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
		public void InsertFile(ulong hash, string path, ulong fileSize, int flags)
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}
		public bool ReadFileInfo(out SortedDictionary<DateTime, HybridDBManager.HybridFileInfo> files, out ulong totalSize)
		{
			throw new NotImplementedException("Hybrid backup: repository copies, SQLite DB, purge and re-index");
		}

		public class HybridFileInfo
		{
			public long FileID;
			public ulong FileSize;
			public int Flags;
			public string Path;
		}
	}
}

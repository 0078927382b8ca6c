using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using DalvoniaSharedLib;

namespace Dalvonia.Versioning
{
	public class VersioningManager
	{
		public Dictionary<ulong, VersioningInfo> m_dicCachedDBRecords;
		public void AddItem(string sPath, DateTime dtMod, long lSize, long nFlags)
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
		public bool bBackupManuallyWatchedFile(FileInfo fi)
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
		public void GetBlockLevelFiles(out Dictionary<ulong, VersioningInfo> files)
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
		public List<DeletedFile> GetDeletedItems()
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
		public DeletedFile HandleDeletedItems(string sPath, bool b)
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
		public List<DeletedFile> HandleDeletedItems()
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
		public void HandleRenamedItems(string sOldPath, string sNewPath, bool bIsFolder)
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
		public void HandleRenamedItems(List<RenamedPath> lst)
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
		public bool IsBackupNeeded(string sPath)
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
		public void RemoveMultiItems(List<string> lstPaths)
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
	}
}

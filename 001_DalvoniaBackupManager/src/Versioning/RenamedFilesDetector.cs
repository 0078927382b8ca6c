using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;

namespace Dalvonia.Versioning
{
	public class RenamedFilesDetector
	{
		public RenamedFilesDetector()
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
		public List<RenamedPath> lstGetRenamedFilesList(List<DeletedFile> lstDeletedFiles, BackupList backupList)
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
		public List<RenamedPath> vDetectRenamedFolder(List<RenamedPath> lstRenamed)
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.ContinueBackupManager
{
	public class BackupDataArchiveManager
	{
		public BackupDataArchiveManager()
		{
			throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
		}
		public void ArchiveBackupData()
		{
			throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.CommonTypes
{
	public class BackupItem
	{
		public BackupItem(FileSystemInfo fsiFile, BackupItemStatus status)
		{
			this.fsiFile = fsiFile;
			enumFileStatus = status;
		}
		public BackupItemStatus enumFileStatus;
		public FileSystemInfo fsiFile;
	}
}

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
		}
		public BackupItemStatus enumFileStatus;
		public FileSystemInfo fsiFile;
	}
}

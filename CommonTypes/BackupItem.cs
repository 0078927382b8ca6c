/*
 * Pairs a file or folder with its processing state; BackupList creates these entries and resets
 * them.
 */
using System.IO;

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

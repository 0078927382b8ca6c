/*
 * The folder counterpart of FileChangeEvent, with the same three fields.
 */
using System.IO;

namespace DalvoniaWatcher
{
	public class FolderChangeEvent
	{
		public EventChangeType Event;
		public FileSystemInfo NewPath;
		public FileSystemInfo OldPath;
	}
}

/*
 * A file change with its kind and its old and new paths.
 */
using System.IO;

namespace DalvoniaWatcher
{
	public class FileChangeEvent
	{
		public EventChangeType Event;
		public FileSystemInfo NewPath;
		public FileSystemInfo OldPath;
	}
}

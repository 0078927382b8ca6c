/*
 * A deleted path held as FileSystemInfo, so either file or folder.
 */
using System.IO;

namespace DalvoniaWatcher
{
	public class DeleteChangeEvent
	{
		public FileSystemInfo Path;
	}
}

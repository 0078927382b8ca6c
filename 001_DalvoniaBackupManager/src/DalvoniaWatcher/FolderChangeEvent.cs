using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaWatcher
{
	public class FolderChangeEvent
	{
		public EventChangeType Event;
		public FileSystemInfo NewPath;
		public FileSystemInfo OldPath;
	}
}

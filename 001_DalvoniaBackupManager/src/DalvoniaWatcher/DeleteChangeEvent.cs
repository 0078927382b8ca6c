using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaWatcher
{
	public class DeleteChangeEvent
	{
		public FileSystemInfo Path;
	}
}

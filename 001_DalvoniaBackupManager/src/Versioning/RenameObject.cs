using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.Versioning
{
	public class RenameObject
	{
		public RenameObject()
		{
		}
		public DateTime firstRenameTime;
		public int HitsDetected;
		public DateTime lastRenameTime;
		public RenamedPath renamedPath;
		public double SecondsSinceFirstRename;
	}
}

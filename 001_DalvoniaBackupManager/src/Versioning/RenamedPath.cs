using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.Versioning
{
	public class RenamedPath
	{
		public RenamedPath()
		{
		}
		public string sNewFilePath;
		public string sOldFilePath;
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Timeline.Online;
using Dalvonia.Versioning;

namespace DalvoniaSharedLib
{
	public class Rename : OnlineHandlerBase
	{
		public Rename(List<RenamedPath> lstRenamedFiles)
		{
			throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Timeline.Online;

namespace DalvoniaSharedLib
{
	public class RemoveFile : OnlineHandlerBase
	{
		public RemoveFile(List<string> lstRemovedFiles)
		{
			throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Dalvonia.Versioning;
using Timeline.Online;

namespace DalvoniaSharedLib
{
	public class Delete : OnlineHandlerBase
	{
		public Delete(List<DeletedFile> lstDeletedFiles)
		{
			throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Timeline.Online;

namespace DalvoniaSharedLib
{
	public class Upload : OnlineHandlerBase
	{
		public Upload()
		{
			throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
		}
		public Upload(bool bIsThumbs, bool b2, string s3)
		{
			throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
		}
		public DateTime LastProgressUpdate;
	}
}

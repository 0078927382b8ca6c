using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Timeline.Online
{
	public class OnlineHandlerBase
	{
		public void Abort(int nReason)
		{
			throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
		}
	}
}

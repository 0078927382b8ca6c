using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public class ConnectionsType
	{
		public ConnectionsType()
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public bool bIsConnectionTypeAllowed()
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
	}
}

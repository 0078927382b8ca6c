// Stand-in: TODO describe.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.CommonTypes
{
	public class ShellNotifyHandler
	{
		public ShellNotifyHandler()
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public int ShellNotifyTimeInterval;
		public void vRemoveItem(string sPath, bool b)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public void vStartShellNotifyHandler()
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
	}
}

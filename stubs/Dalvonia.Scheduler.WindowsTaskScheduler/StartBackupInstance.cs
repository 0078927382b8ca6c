// Stand-in: TODO describe.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.Scheduler.WindowsTaskScheduler
{
	public static class StartBackupInstance
	{
		public static DateTime dtiGetWindowsSchedulerNextRun()
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.Scheduler
{
	public static class BackupScheduler
	{
		public static ManualResetEvent eventBackupInitilaized;
	}
}

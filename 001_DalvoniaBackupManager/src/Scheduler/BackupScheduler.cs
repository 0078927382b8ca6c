using System;
using System.Threading;

namespace Dalvonia.Scheduler
{
	public static class BackupScheduler
	{
		public static ManualResetEvent eventBackupInitilaized;

		internal static void vStartScheduler(Dalvonia.BackupManager.BackupManager oBackupManager)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
	}
}

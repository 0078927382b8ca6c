using System;
using System.Threading;
using GenieLog;
using Dalvonia.CommonTypes;
using Dalvonia.Scheduler.WindowsTaskScheduler;

namespace Dalvonia.Scheduler
{
	/// <summary>
	/// Starts the engine's runs: the first run once the worker is ready, then a run each time
	/// dtiNextBackupTime passes while the engine waits (the Windows task's next run when intervals
	/// are off).
	/// </summary>
	public static class BackupScheduler
	{
		#region Members

		/// <summary>
		/// Set by DoBackup when the worker is ready to wait for its first run.
		/// </summary>
		public static ManualResetEvent eventBackupInitilaized = new ManualResetEvent(false);

		/// <summary>
		/// The engine scheduled now; a loop whose engine is no longer this one ends.
		/// </summary>
		private static volatile Dalvonia.BackupManager.BackupManager m_oBackupManager;

		#endregion

		internal static void vStartScheduler(Dalvonia.BackupManager.BackupManager oBackupManager)
		{
			m_oBackupManager = oBackupManager;
			Thread oThread = new Thread(() => vSchedule(oBackupManager));
			oThread.IsBackground = true;
			oThread.Start();
		}

		private static void vSchedule(Dalvonia.BackupManager.BackupManager oBackupManager)
		{
			eventBackupInitilaized.WaitOne();
			lock (oBackupManager.NextRunSync)
			{
				oBackupManager.IsFirstSchedule = false;
				vRunNow(oBackupManager, "first run");
			}

			DateTime dtiTaskNextRun = StartBackupInstance.dtiGetWindowsSchedulerNextRun();
			while (m_oBackupManager == oBackupManager)
			{
				Thread.Sleep(1000);
				if (oBackupManager.bBackupManagerAborted || !oBackupManager.bBackupManagerWaiting)
				{
					continue;
				}

				// The status timer moves a passed dtiNextBackupTime of a finished run only once
				// LastHandledIntervalTime equals it, so the time is seen here first.
				lock (oBackupManager.NextRunSync)
				{
					if (Settings.GetInstance()._Configurations.EnableBackupInterval)
					{
						if (DateTime.Now >= oBackupManager.dtiNextBackupTime && oBackupManager.LastHandledIntervalTime != oBackupManager.dtiNextBackupTime)
						{
							oBackupManager.LastHandledIntervalTime = oBackupManager.dtiNextBackupTime;
							vRunNow(oBackupManager, "interval passed");
						}
					}
					else if (DateTime.Now >= dtiTaskNextRun)
					{
						dtiTaskNextRun = StartBackupInstance.dtiGetWindowsSchedulerNextRun();
						vRunNow(oBackupManager, "scheduled task time passed");
					}
				}
			}
		}

		private static void vRunNow(Dalvonia.BackupManager.BackupManager oBackupManager, string sReason)
		{
			CoreStaticMembers.ologger.LogToFile("BackupScheduler ... run now ... " + sReason, LogActionStatus.Normal, LogActionType.Passive);
			oBackupManager.bRunBackupNow = true;
			oBackupManager.eventRunBackupNow.Set();
		}
	}
}

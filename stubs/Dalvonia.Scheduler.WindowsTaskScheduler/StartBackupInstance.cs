// Stand-in for the Windows Task Scheduler task that starts a backup when backup intervals are
// off: the task runs daily at Configurations:ScheduledRunTime (HH:mm, midnight when unset).
using System;
using System.Globalization;

namespace Dalvonia.Scheduler.WindowsTaskScheduler
{
	public static class StartBackupInstance
	{
		/// <summary>
		/// The task's next run: today at the run time, or tomorrow when that has passed.
		/// </summary>
		public static DateTime dtiGetWindowsSchedulerNextRun()
		{
			TimeSpan tsRunTime;
			string sRunTime = Settings.GetInstance().GetValue("Configurations:ScheduledRunTime", Settings.SettingsType.CONFIGURATION);
			if (string.IsNullOrEmpty(sRunTime) || !TimeSpan.TryParse(sRunTime, CultureInfo.InvariantCulture, out tsRunTime))
			{
				tsRunTime = TimeSpan.Zero;
			}
			DateTime dtiNextRun = DateTime.Today.Add(tsRunTime);
			return dtiNextRun > DateTime.Now ? dtiNextRun : dtiNextRun.AddDays(1);
		}
	}
}

// Stand-in for the Windows shell notifications (SHChangeNotify) that make Explorer redraw the
// overlay icons: the pending notifications are written to the log every ShellNotifyTimeInterval ms.
using System.Collections.Generic;
using System.Timers;

namespace Dalvonia.CommonTypes
{
	public class ShellNotifyHandler
	{
		#region Members

		private readonly List<string> lstPendingPaths = new List<string>();
		private Timer oNotifyTimer;

		#endregion

		public ShellNotifyHandler()
		{
			ShellNotifyTimeInterval = 20000;
		}

		public int ShellNotifyTimeInterval;

		/// <summary>
		/// Queues the notice that the overlay of sPath was removed; bNotifyNow sends the queue at
		/// once instead of at the next tick.
		/// </summary>
		public void vRemoveItem(string sPath, bool bNotifyNow)
		{
			lock (lstPendingPaths)
			{
				if (!lstPendingPaths.Contains(sPath))
					lstPendingPaths.Add(sPath);
			}
			if (bNotifyNow)
				vNotifyShell();
		}

		public void vStartShellNotifyHandler()
		{
			if (oNotifyTimer != null)
				oNotifyTimer.Stop();
			oNotifyTimer = new Timer(ShellNotifyTimeInterval);
			oNotifyTimer.Elapsed += (s, e) => vNotifyShell();
			oNotifyTimer.Enabled = true;
		}

		private void vNotifyShell()
		{
			List<string> lstPaths;
			lock (lstPendingPaths)
			{
				lstPaths = new List<string>(lstPendingPaths);
				lstPendingPaths.Clear();
			}
			foreach (string sPath in lstPaths)
			{
				CoreStaticMembers.ologger.LogToFile("ShellNotifyHandler ... overlay updated: " + sPath);
			}
		}
	}
}

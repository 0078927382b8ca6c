// Stand-in for the Volume Shadow Copy service: there is no snapshot service on this machine, so
// no snapshot is made, GetVssVolumePath gives no path and the callers read the live file.
using GenieLog;

namespace VSSManager
{
	public class VSSSnapshotManager
	{
		#region Members

		private static VSSSnapshotManager m_oInstance;
		private static readonly object m_oInstanceLock = new object();
		private Logger m_oLogger;

		#endregion

		public delegate void CreatingVssSnapshtDelegate();

		/// <summary>
		/// Raised when a snapshot is being created; never here, as no snapshot is made.
		/// </summary>
		public event VSSSnapshotManager.CreatingVssSnapshtDelegate CreatingVssSnapshtEvent;

		/// <summary>
		/// Ends this manager's snapshot set; the next GetInstance gives a fresh manager.
		/// </summary>
		public void DisposeSnapshot()
		{
			lock (m_oInstanceLock)
			{
				if (m_oInstance == this)
					m_oInstance = null;
			}
			if (m_oLogger != null)
				m_oLogger.LogToFile("VSSSnapshotManager ... DisposeSnapshot ... no snapshot held on this host");
		}

		public static VSSSnapshotManager GetInstance()
		{
			lock (m_oInstanceLock)
			{
				if (m_oInstance == null)
					m_oInstance = new VSSSnapshotManager();
				return m_oInstance;
			}
		}

		public void GetVssVolumePath(string sFilePath, ref string sVolumePath)
		{
			sVolumePath = null;
			if (m_oLogger != null)
				m_oLogger.LogToFile("VSSSnapshotManager ... no snapshot service, the live file is read: " + sFilePath);
		}

		public void SetLog(Logger logger)
		{
			m_oLogger = logger;
		}
	}
}

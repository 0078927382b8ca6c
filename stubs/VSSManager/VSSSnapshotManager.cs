// Stand-in: TODO describe.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using GenieLog;

namespace VSSManager
{
	public class VSSSnapshotManager
	{
		public delegate void CreatingVssSnapshtDelegate();

		public event VSSSnapshotManager.CreatingVssSnapshtDelegate CreatingVssSnapshtEvent;
		public void DisposeSnapshot()
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public static VSSSnapshotManager GetInstance()
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public void GetVssVolumePath(string sFilePath, ref string sVolumePath)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public void SetLog(Logger logger)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
	}
}

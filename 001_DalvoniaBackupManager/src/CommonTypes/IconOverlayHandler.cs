using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.CommonTypes
{
	public class IconOverlayHandler
	{
		public bool bDeleteStatus(string sPath)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public bool bSetIconStatus(string sPath, IconOverLyStatus status)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public IconOverLyStatus enumGetFileStatus(string sPath)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public void UpdateRemovedDirectoriesOverlay(string sDirectory, ref List<string> lstPopulatedFiles)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public void vSaveOverLayStateToDisk()
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
	}
}

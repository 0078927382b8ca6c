using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using DalvoniaSharedLib;

namespace Dalvonia.Reporting
{
	public class FilesReport
	{
		public FilesReport()
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public delegate void RequestPendingCount();

		public event FilesReport.RequestPendingCount _requestPendningCount;
		public void AbortFilesReporter()
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public void AddFile(string sFile, FilesReportHelper.FileState state, FileFlags.FlagsNumbers flags)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public int GetBackedupCount(bool bReset)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public void SendFailedFiles()
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public void SetPendingCount(int n)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
	}
}

using System;
using System.IO;
using System.Threading;
using System.Xml;
using GenieLog;
using DalvoniaSharedLib;
using Dalvonia.CommonTypes;

namespace Dalvonia.Reporting
{
	/// <summary>
	/// Counts the files the engine reports backed up, and writes the failed-files report
	/// (FailedFilesReport.xml in the job folder): the files still pending, which the engine gives
	/// on request, as failed and skipped files go back into its list.
	/// </summary>
	public class FilesReport
	{
		#region Members

		private int nBackedUpCount;
		private int nPendingCount;
		private volatile bool bAborted;
		private readonly string sReportFilePath;

		#endregion

		public FilesReport()
		{
			sReportFilePath = Path.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "FailedFilesReport.xml");
		}

		public delegate void RequestPendingCount();

		public event FilesReport.RequestPendingCount _requestPendningCount;

		/// <summary>
		/// After this, files are no longer counted and no report is written.
		/// </summary>
		public void AbortFilesReporter()
		{
			bAborted = true;
		}

		public void AddFile(string sFile, FilesReportHelper.FileState state, FileFlags.FlagsNumbers flags)
		{
			if (bAborted || state != FilesReportHelper.FileState.Success)
				return;
			Interlocked.Increment(ref nBackedUpCount);
			CoreStaticMembers.ologger.LogToFile("FilesReport ... backed up: " + sFile + " flags: " + (int)flags, LogActionStatus.Success, LogActionType.FileAdd);
		}

		/// <summary>
		/// The count of files backed up since the last reset.
		/// </summary>
		public int GetBackedupCount(bool bReset)
		{
			return bReset ? Interlocked.Exchange(ref nBackedUpCount, 0) : nBackedUpCount;
		}

		public void SendFailedFiles()
		{
			if (bAborted)
				return;
			// The engine answers with SetPendingCount.
			_requestPendningCount();

			XmlDocument xdoc = new XmlDocument();
			XmlElement oRoot = xdoc.CreateElement("FailedFilesReport");
			xdoc.AppendChild(oRoot);
			oRoot.SetAttribute("Date", Settings.sDateToString(DateTime.Now));
			oRoot.SetAttribute("FailedCount", nPendingCount.ToString());
			oRoot.SetAttribute("BackedUpCount", nBackedUpCount.ToString());
			Settings.SaveXml(xdoc, sReportFilePath);
			CoreStaticMembers.ologger.LogToFile("FilesReport ... failed files report written: " + sReportFilePath, LogActionStatus.Information, LogActionType.Passive);
		}

		public void SetPendingCount(int nCount)
		{
			nPendingCount = nCount;
		}
	}
}

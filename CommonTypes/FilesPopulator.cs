using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Dalvonia.DataXMlHandler;

namespace Dalvonia.CommonTypes
{
	/// <summary>
	/// Scans the include list into the backup list: a SearchDir per included folder, the included
	/// files one by one. nPopulatedCount counts the files found that need a backup (queued now or
	/// already queued).
	/// </summary>
	public class FilesPopulator
	{
		#region Members

		public ManualResetEvent MrePopulaterStart = new ManualResetEvent(false);
		public int nPopulatedCount;
		public Dictionary<string, SearchDir> dicSearchDirectories = new Dictionary<string, SearchDir>();
		public event FilesPopulator.PopulatorCompleted PopulatorCompletedEvent;
		private DataXMLHandler m_oIncludeHandler;
		private BackupList m_oBackupList;

		#endregion

		public FilesPopulator(DataXMLHandler currentIncludeHandler, BackupList backupList)
		{
			m_oIncludeHandler = currentIncludeHandler;
			m_oBackupList = backupList;
			// The include folders are search folders from the start, scanned or not, so a drive
			// that arrives after a start without a scan still finds them.
			foreach (string sFolder in m_oIncludeHandler.lstIncludedFolders)
			{
				dicSearchDirectories[sFolder] = new SearchDir(sFolder, m_oBackupList);
			}
		}

		public void Start(bool bNewThread)
		{
			if (bNewThread)
			{
				Thread thPopulator = new Thread(vPopulate);
				thPopulator.IsBackground = true;
				thPopulator.Start();
			}
			else
			{
				vPopulate();
			}
		}

		private void vPopulate()
		{
			CoreStaticMembers.ologger.LogToFile("FilesPopulator ... scan started");
			nPopulatedCount = 0;
			try
			{
				Scanner.ScanOptions oScanOption = new Scanner.ScanOptions();
				oScanOption.CreateExcludedPathsList();
				oScanOption.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
				foreach (string sFolder in m_oIncludeHandler.lstIncludedFolders)
				{
					SearchDir oSearchDir = new SearchDir(sFolder, m_oBackupList);
					oSearchDir.oScanOption = oScanOption;
					lock (dicSearchDirectories)
					{
						dicSearchDirectories[sFolder] = oSearchDir;
					}
					oSearchDir.StartSearching(false);
					nPopulatedCount += oSearchDir.nPopulatedCount;
				}
				foreach (string sFile in m_oIncludeHandler.lstIncludedFiles)
				{
					if (File.Exists(sFile) && !oScanOption.bIsExcluded(sFile) && CoreStaticMembers.oVersioningManager.IsBackupNeeded(sFile))
					{
						m_oBackupList.AddEntry(new FileInfo(sFile), false, PendingReason.NotBackedUp);
						nPopulatedCount++;
					}
				}
				Settings oSettings = Settings.GetInstance();
				oSettings._Configurations.LastSuccessScan = DateTime.UtcNow;
				oSettings.SetValue("Configurations:LastSuccessScan", Settings.sDateToString(oSettings._Configurations.LastSuccessScan));
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogException("FilesPopulator ... scan failed", ex);
			}
			CoreStaticMembers.ologger.LogToFile("FilesPopulator ... scan finished, files found: " + nPopulatedCount);
			// The end of scan (renames and deletions taken out of the list) comes before the
			// worker starts on the list.
			PopulatorCompletedEvent(nPopulatedCount);
			MrePopulaterStart.Set();
		}

		public delegate void PopulatorCompleted(int nPopulationCount);
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using VSSManager;

namespace Dalvonia.CommonTypes
{
	/// <summary>
	/// Scans one folder tree and queues every file not excluded by oScanOption that the
	/// versioning manager says needs a backup.
	/// </summary>
	public class SearchDir
	{
		#region Members

		public Scanner.ScanOptions oScanOption;
		public int nPopulatedCount;
		private string m_sPath;
		private BackupList m_oBackupList;

		#endregion

		public SearchDir(string sPath, BackupList backupList)
		{
			m_sPath = sPath;
			m_oBackupList = backupList;
		}

		public void StartSearching(bool bNewThread)
		{
			if (bNewThread)
			{
				Thread thSearch = new Thread(vSearch);
				thSearch.IsBackground = true;
				thSearch.Start();
			}
			else
			{
				vSearch();
			}
		}

		private void vSearch()
		{
			if (!oScanOption.m_bAllowNonLocalDrives && !LocalDrivesEnumHandler.IsDriveLocal(m_sPath))
			{
				CoreStaticMembers.ologger.LogToFile("SearchDir ... skipping folder on a non-local drive: " + m_sPath);
				return;
			}
			CoreStaticMembers.ologger.LogToFile("SearchDir ... scanning: " + m_sPath);
			Stack<DirectoryInfo> stkFolders = new Stack<DirectoryInfo>();
			stkFolders.Push(new DirectoryInfo(m_sPath));
			while (stkFolders.Count > 0)
			{
				DirectoryInfo diFolder = stkFolders.Pop();
				if (oScanOption.bIsExcluded(diFolder.FullName))
				{
					continue;
				}
				try
				{
					List<FileInfo> lstFiles = new List<FileInfo>();
					foreach (FileInfo fiFile in diFolder.GetFiles())
					{
						if (!oScanOption.bIsExcluded(fiFile.FullName) && CoreStaticMembers.oVersioningManager.IsBackupNeeded(fiFile.FullName))
						{
							lstFiles.Add(fiFile);
						}
					}
					// The folder's files are queued in one bulk step; the watcher and upload
					// handlers wait for it before removing entries.
					m_oBackupList.eventWaitForBulkProcessing.Reset();
					try
					{
						foreach (FileInfo fiFile in lstFiles)
						{
							m_oBackupList.AddEntry(fiFile, false, PendingReason.NotBackedUp);
						}
					}
					finally
					{
						m_oBackupList.eventWaitForBulkProcessing.Set();
					}
					nPopulatedCount += lstFiles.Count;
					foreach (DirectoryInfo diSub in diFolder.GetDirectories())
					{
						// Junctions and links are not followed, so a link back up the tree cannot loop.
						if ((diSub.Attributes & FileAttributes.ReparsePoint) == 0)
						{
							stkFolders.Push(diSub);
						}
					}
				}
				catch (Exception ex)
				{
					CoreStaticMembers.ologger.LogException("SearchDir ... failed scanning folder: " + diFolder.FullName, ex);
				}
			}
		}
	}
}

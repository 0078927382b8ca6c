using System;
using System.Collections.Generic;
using System.IO;
using DalvoniaSharedLib;
using Dalvonia.CommonTypes;

namespace Dalvonia.Versioning
{
	/// <summary>
	/// Finds, at the end of a scan, the files that were renamed or moved rather than deleted and
	/// created: a deleted record and a queued file of the same size and UTC write time.
	/// </summary>
	public class RenamedFilesDetector
	{
		public RenamedFilesDetector()
		{
		}

		/// <summary>
		/// Each deleted record matches at most one queued file, one of the same name first. A matched file leaves the backup
		/// list: its content is already in the storage under the old path.
		/// </summary>
		public List<RenamedPath> lstGetRenamedFilesList(List<DeletedFile> lstDeletedFiles, BackupList backupList)
		{
			List<RenamedPath> lstRenamed = new List<RenamedPath>();
			if (lstDeletedFiles.Count == 0)
			{
				return lstRenamed;
			}

			Dictionary<string, List<DeletedFile>> dicDeletedBySizeAndDate = new Dictionary<string, List<DeletedFile>>();
			foreach (DeletedFile oDeleted in lstDeletedFiles)
			{
				string sKey = oDeleted.lFileSize + ":" + oDeleted.lModificationDate;
				if (!dicDeletedBySizeAndDate.ContainsKey(sKey))
				{
					dicDeletedBySizeAndDate[sKey] = new List<DeletedFile>();
				}
				dicDeletedBySizeAndDate[sKey].Add(oDeleted);
			}

			List<FileInfo> lstMatchedFiles = new List<FileInfo>();
			int nCount = backupList.GetCount();
			for (int i = 0; i < nCount; i++)
			{
				PendingReason reason;
				BackupItem oItem = backupList.GetAt(i, out reason);
				FileInfo fi = oItem == null ? null : oItem.fsiFile as FileInfo;
				if (fi == null)
				{
					continue;
				}
				fi.Refresh();
				if (!fi.Exists)
				{
					continue;
				}
				List<DeletedFile> lstCandidates;
				if (dicDeletedBySizeAndDate.TryGetValue(fi.Length + ":" + fi.LastWriteTimeUtc.ToFileTimeUtc(), out lstCandidates) && lstCandidates.Count > 0)
				{
					// Of several equal candidates, the one of the same name: a moved folder keeps
					// its files' names.
					DeletedFile oMatch = lstCandidates.Find(o => string.Compare(Path.GetFileName(o.sFilePath), fi.Name, true) == 0) ?? lstCandidates[0];
					RenamedPath oRenamed = new RenamedPath();
					oRenamed.sOldFilePath = oMatch.sFilePath;
					oRenamed.sNewFilePath = fi.FullName;
					lstCandidates.Remove(oMatch);
					lstRenamed.Add(oRenamed);
					lstMatchedFiles.Add(fi);
					CoreStaticMembers.ologger.LogToFile("RenamedFilesDetector ... " + oRenamed.sOldFilePath + " renamed to " + oRenamed.sNewFilePath);
				}
			}

			// Removed after the walk, so the indexes read by GetAt stay valid during it.
			foreach (FileInfo fi in lstMatchedFiles)
			{
				backupList.eventWaitForBulkProcessing.WaitOne();
				backupList.RemoveEntry(fi);
			}
			return lstRenamed;
		}

		/// <summary>
		/// Folds the renames of all files of one folder into one rename of the folder. For each file
		/// rename the path parts both paths end with are set aside; the folders left are the
		/// candidate, taken at the highest level whose old folder is gone and whose new folder
		/// exists. A candidate is folded only when every rename out of the old folder belongs to it
		/// and no record is left under the old folder (a file deleted with it is purged by its own
		/// path). The others stay file renames.
		/// </summary>
		public List<RenamedPath> vDetectRenamedFolder(List<RenamedPath> lstRenamed)
		{
			List<RenamedPath> lstRefined = new List<RenamedPath>();
			Dictionary<string, RenamedPath> dicFolders = new Dictionary<string, RenamedPath>(StringComparer.OrdinalIgnoreCase);
			Dictionary<string, List<RenamedPath>> dicFolderMembers = new Dictionary<string, List<RenamedPath>>(StringComparer.OrdinalIgnoreCase);

			foreach (RenamedPath oRenamed in lstRenamed)
			{
				RenamedPath oFolder = oGetRenamedFolder(oRenamed);
				if (oFolder == null)
				{
					lstRefined.Add(oRenamed);
					continue;
				}
				string sKey = oFolder.sOldFilePath + "|" + oFolder.sNewFilePath;
				if (!dicFolders.ContainsKey(sKey))
				{
					dicFolders[sKey] = oFolder;
					dicFolderMembers[sKey] = new List<RenamedPath>();
				}
				dicFolderMembers[sKey].Add(oRenamed);
			}

			foreach (KeyValuePair<string, RenamedPath> oFolder in dicFolders)
			{
				List<RenamedPath> lstMembers = dicFolderMembers[oFolder.Key];
				if (bIsWholeFolder(oFolder.Value.sOldFilePath, lstMembers.Count, lstRenamed))
				{
					CoreStaticMembers.ologger.LogToFile("RenamedFilesDetector ... folder " + oFolder.Value.sOldFilePath + " renamed to " + oFolder.Value.sNewFilePath + " (" + lstMembers.Count + " files)");
					lstRefined.Add(oFolder.Value);
				}
				else
				{
					lstRefined.AddRange(lstMembers);
				}
			}
			return lstRefined;
		}

		private RenamedPath oGetRenamedFolder(RenamedPath oRenamed)
		{
			string sOld = Path.GetDirectoryName(oRenamed.sOldFilePath);
			string sNew = Path.GetDirectoryName(oRenamed.sNewFilePath);
			if (string.Compare(Path.GetFileName(oRenamed.sOldFilePath), Path.GetFileName(oRenamed.sNewFilePath), true) != 0)
			{
				return null;
			}
			RenamedPath oFolder = null;
			while (!string.IsNullOrEmpty(sOld) && !string.IsNullOrEmpty(sNew) && string.Compare(sOld, sNew, true) != 0)
			{
				if (!Directory.Exists(sOld) && Directory.Exists(sNew))
				{
					oFolder = new RenamedPath();
					oFolder.sOldFilePath = sOld;
					oFolder.sNewFilePath = sNew;
				}
				if (string.Compare(Path.GetFileName(sOld), Path.GetFileName(sNew), true) != 0)
				{
					break;
				}
				sOld = Path.GetDirectoryName(sOld);
				sNew = Path.GetDirectoryName(sNew);
			}
			return oFolder;
		}

		private bool bIsWholeFolder(string sOldFolder, int nMembers, List<RenamedPath> lstRenamed)
		{
			sOldFolder = PathHelper.AddBS(sOldFolder);
			int nRenamedOut = 0;
			foreach (RenamedPath oRenamed in lstRenamed)
			{
				if (oRenamed.sOldFilePath.StartsWith(sOldFolder, StringComparison.OrdinalIgnoreCase))
				{
					nRenamedOut++;
				}
			}
			if (nRenamedOut != nMembers)
			{
				return false;
			}
			lock (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
			{
				foreach (VersioningInfo oInfo in CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.Values)
				{
					if (oInfo.m_sItemFullPath.StartsWith(sOldFolder, StringComparison.OrdinalIgnoreCase))
					{
						return false;
					}
				}
			}
			return true;
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using DalvoniaSharedLib;

namespace Dalvonia.Versioning
{
	/// <summary>
	/// The records of what was backed up, keyed by HashGenerator.sComputeHashForString(full path),
	/// kept in Versioning.xml in the job folder. Every change is saved at once. Other threads read
	/// m_dicCachedDBRecords under a lock on the dictionary itself, so every change takes that lock.
	/// </summary>
	public class VersioningManager
	{
		#region Members
		public Dictionary<ulong, VersioningInfo> m_dicCachedDBRecords = new Dictionary<ulong, VersioningInfo>();
		private string m_sRecordsFilePath;
		#endregion

		#region Construction and storage
		public VersioningManager()
		{
			m_sRecordsFilePath = Path.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "Versioning.xml");
			vLoadRecords();
		}

		private void vLoadRecords()
		{
			if (!File.Exists(m_sRecordsFilePath))
			{
				return;
			}
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.Load(m_sRecordsFilePath);
			foreach (XmlElement xeItem in xmlDoc.SelectNodes("Versioning/Item"))
			{
				VersioningInfo oInfo = new VersioningInfo();
				oInfo.m_sItemFullPath = xeItem.GetAttribute("path");
				oInfo.m_ModDate = DateTime.FromFileTimeUtc(long.Parse(xeItem.GetAttribute("date")));
				oInfo.m_llSize = long.Parse(xeItem.GetAttribute("size"));
				oInfo.m_flags = ulong.Parse(xeItem.GetAttribute("flags"));
				oInfo.m_BackupDate = DateTime.FromFileTimeUtc(long.Parse(xeItem.GetAttribute("backup")));
				m_dicCachedDBRecords[HashGenerator.sComputeHashForString(oInfo.m_sItemFullPath)] = oInfo;
			}
			CoreStaticMembers.ologger.LogToFile("VersioningManager ... loaded " + m_dicCachedDBRecords.Count + " records from " + m_sRecordsFilePath);
		}

		/// <summary>
		/// Written to a temp file that then replaces the records file, so a stop mid-write keeps
		/// the last whole file. Called under the dictionary lock.
		/// </summary>
		private void vSaveRecords()
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.AppendChild(xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null));
				XmlElement xeRoot = xmlDoc.CreateElement("Versioning");
				xmlDoc.AppendChild(xeRoot);
				foreach (VersioningInfo oInfo in m_dicCachedDBRecords.Values)
				{
					XmlElement xeItem = xmlDoc.CreateElement("Item");
					xeItem.SetAttribute("path", oInfo.m_sItemFullPath);
					xeItem.SetAttribute("date", oInfo.m_ModDate.ToFileTimeUtc().ToString());
					xeItem.SetAttribute("size", oInfo.m_llSize.ToString());
					xeItem.SetAttribute("flags", oInfo.m_flags.ToString());
					xeItem.SetAttribute("backup", oInfo.m_BackupDate.ToFileTimeUtc().ToString());
					xeRoot.AppendChild(xeItem);
				}
				string sTempPath = m_sRecordsFilePath + ".temp";
				xmlDoc.Save(sTempPath);
				File.Delete(m_sRecordsFilePath);
				File.Move(sTempPath, m_sRecordsFilePath);
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogException("VersioningManager ... failed to save " + m_sRecordsFilePath, ex);
			}
		}
		#endregion

		#region Records
		/// <summary>
		/// Records the version just backed up. bIsFullOriginal is set when the version is a full
		/// copy, and kept when a delta follows a full copy.
		/// </summary>
		public void AddItem(string sPath, DateTime dtMod, long lSize, long nFlags)
		{
			ulong nKey = HashGenerator.sComputeHashForString(sPath);
			lock (m_dicCachedDBRecords)
			{
				VersioningInfo oPrevious;
				m_dicCachedDBRecords.TryGetValue(nKey, out oPrevious);
				ulong nRecordFlags = (ulong)(uint)nFlags;
				bool bIsDelta = (nRecordFlags & (ulong)FileFlags.FlagsNumbers.DeltaFile) == (ulong)FileFlags.FlagsNumbers.DeltaFile;
				if (!bIsDelta || (oPrevious != null && (oPrevious.m_flags & VersioningInfo.InfoFlags.bIsFullOriginal) == VersioningInfo.InfoFlags.bIsFullOriginal))
				{
					nRecordFlags |= VersioningInfo.InfoFlags.bIsFullOriginal;
				}
				VersioningInfo oInfo = new VersioningInfo();
				oInfo.m_sItemFullPath = sPath;
				oInfo.m_ModDate = dtMod.ToUniversalTime();
				oInfo.m_llSize = lSize;
				oInfo.m_flags = nRecordFlags;
				oInfo.m_BackupDate = DateTime.UtcNow;
				m_dicCachedDBRecords[nKey] = oInfo;
				vSaveRecords();
			}
		}

		/// <summary>
		/// A file needs a backup when it has no record, or its size or UTC write time differ from
		/// the record's. A path that is no longer a file needs none.
		/// </summary>
		public bool IsBackupNeeded(string sPath)
		{
			FileInfo fi = new FileInfo(sPath);
			if (!fi.Exists)
			{
				return false;
			}
			return bIsChanged(fi);
		}

		/// <summary>
		/// A queued file is taken for backup only while it still differs from its record: a file
		/// already backed up as it is now is skipped.
		/// </summary>
		public bool bBackupManuallyWatchedFile(FileInfo fi)
		{
			fi.Refresh();
			return bIsChanged(fi);
		}

		private bool bIsChanged(FileInfo fi)
		{
			VersioningInfo oInfo;
			lock (m_dicCachedDBRecords)
			{
				if (!m_dicCachedDBRecords.TryGetValue(HashGenerator.sComputeHashForString(fi.FullName), out oInfo))
				{
					return true;
				}
			}
			return oInfo.m_llSize != fi.Length || oInfo.m_ModDate != fi.LastWriteTimeUtc;
		}

		public void GetBlockLevelFiles(out Dictionary<ulong, VersioningInfo> files)
		{
			files = new Dictionary<ulong, VersioningInfo>();
			lock (m_dicCachedDBRecords)
			{
				foreach (KeyValuePair<ulong, VersioningInfo> oRecord in m_dicCachedDBRecords)
				{
					if ((oRecord.Value.m_flags & (ulong)FileFlags.FlagsNumbers.BlockLevel) == (ulong)FileFlags.FlagsNumbers.BlockLevel)
					{
						files.Add(oRecord.Key, oRecord.Value);
					}
				}
			}
		}

		public void RemoveMultiItems(List<string> lstPaths)
		{
			lock (m_dicCachedDBRecords)
			{
				foreach (string sPath in lstPaths)
				{
					m_dicCachedDBRecords.Remove(HashGenerator.sComputeHashForString(sPath));
				}
				vSaveRecords();
			}
		}
		#endregion

		#region Deleted items
		/// <summary>
		/// The records whose file is gone; the records stay.
		/// </summary>
		public List<DeletedFile> GetDeletedItems()
		{
			return lstCollectDeletedItems(false);
		}

		/// <summary>
		/// The records whose file is gone, dropped from the records: the list the purge sends.
		/// </summary>
		public List<DeletedFile> HandleDeletedItems()
		{
			return lstCollectDeletedItems(true);
		}

		/// <summary>
		/// The watcher's deletion of one path: a tracked file loses its record and gives its
		/// DeletedFile; a folder or an untracked path gives null.
		/// </summary>
		public DeletedFile HandleDeletedItems(string sPath, bool bIsFolder)
		{
			if (bIsFolder)
			{
				return null;
			}
			ulong nKey = HashGenerator.sComputeHashForString(sPath);
			lock (m_dicCachedDBRecords)
			{
				VersioningInfo oInfo;
				if (!m_dicCachedDBRecords.TryGetValue(nKey, out oInfo))
				{
					return null;
				}
				m_dicCachedDBRecords.Remove(nKey);
				vSaveRecords();
				return oCreateDeletedFile(nKey, oInfo);
			}
		}

		private List<DeletedFile> lstCollectDeletedItems(bool bRemove)
		{
			List<DeletedFile> lstDeleted = new List<DeletedFile>();
			lock (m_dicCachedDBRecords)
			{
				List<ulong> lstKeys = new List<ulong>();
				foreach (KeyValuePair<ulong, VersioningInfo> oRecord in m_dicCachedDBRecords)
				{
					if (!File.Exists(oRecord.Value.m_sItemFullPath))
					{
						lstKeys.Add(oRecord.Key);
						lstDeleted.Add(oCreateDeletedFile(oRecord.Key, oRecord.Value));
					}
				}
				if (bRemove && lstKeys.Count > 0)
				{
					foreach (ulong nKey in lstKeys)
					{
						m_dicCachedDBRecords.Remove(nKey);
					}
					vSaveRecords();
				}
			}
			return lstDeleted;
		}

		private DeletedFile oCreateDeletedFile(ulong nKey, VersioningInfo oInfo)
		{
			return new DeletedFile(nKey.ToString(), nKey.ToString(), oInfo.m_llSize, oInfo.m_ModDate.ToFileTimeUtc(), oInfo.m_sItemFullPath,
				(long)oInfo.m_flags, DateTime.UtcNow.ToFileTimeUtc(), oInfo.m_BackupDate.ToFileTimeUtc());
		}
		#endregion

		#region Renamed items
		/// <summary>
		/// Re-keys the record of a renamed file, or of every file under a renamed folder.
		/// </summary>
		public void HandleRenamedItems(string sOldPath, string sNewPath, bool bIsFolder)
		{
			lock (m_dicCachedDBRecords)
			{
				vRenameRecords(sOldPath, sNewPath, bIsFolder);
				vSaveRecords();
			}
		}

		/// <summary>
		/// The renames the scan found; each old file path goes to its new one.
		/// </summary>
		public void HandleRenamedItems(List<RenamedPath> lstRenamed)
		{
			lock (m_dicCachedDBRecords)
			{
				foreach (RenamedPath oRenamed in lstRenamed)
				{
					vRenameRecords(oRenamed.sOldFilePath, oRenamed.sNewFilePath, false);
				}
				vSaveRecords();
			}
		}

		private void vRenameRecords(string sOldPath, string sNewPath, bool bIsFolder)
		{
			if (!bIsFolder)
			{
				vRekey(HashGenerator.sComputeHashForString(sOldPath), sNewPath);
				return;
			}
			string sOldFolder = PathHelper.AddBS(sOldPath);
			string sNewFolder = PathHelper.AddBS(sNewPath);
			List<ulong> lstKeys = new List<ulong>();
			foreach (KeyValuePair<ulong, VersioningInfo> oRecord in m_dicCachedDBRecords)
			{
				if (oRecord.Value.m_sItemFullPath.StartsWith(sOldFolder, StringComparison.OrdinalIgnoreCase))
				{
					lstKeys.Add(oRecord.Key);
				}
			}
			foreach (ulong nKey in lstKeys)
			{
				vRekey(nKey, sNewFolder + m_dicCachedDBRecords[nKey].m_sItemFullPath.Substring(sOldFolder.Length));
			}
		}

		private void vRekey(ulong nOldKey, string sNewPath)
		{
			VersioningInfo oInfo;
			if (!m_dicCachedDBRecords.TryGetValue(nOldKey, out oInfo))
			{
				return;
			}
			m_dicCachedDBRecords.Remove(nOldKey);
			oInfo.m_sItemFullPath = sNewPath;
			m_dicCachedDBRecords[HashGenerator.sComputeHashForString(sNewPath)] = oInfo;
			CoreStaticMembers.ologger.LogToFile("VersioningManager ... record renamed to " + sNewPath);
		}
		#endregion
	}
}

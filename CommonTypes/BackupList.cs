using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.CommonTypes
{
	/// <summary>
	/// The queue of files waiting for backup, keyed by the lower-cased full path. The worker walks
	/// it with FetchFirst/FetchNextWithReason; DumpToDisk/LoadFromDisk keep it in the job folder
	/// between runs.
	/// </summary>
	public class BackupList
	{
		#region Members

		public bool bBackupListLimitReached;
		public ManualResetEvent eventWaitForBulkProcessing = new ManualResetEvent(true);
		public int nMaxEntriesSize;

		private readonly object m_oLock = new object();
		private List<string> m_lstKeys = new List<string>();
		private Dictionary<string, BackupItem> m_dicItems = new Dictionary<string, BackupItem>();
		private Dictionary<string, PendingReason> m_dicReasons = new Dictionary<string, PendingReason>();
		private int m_nCurrentIndex = 0;
		private string m_sDumpFilePath;

		#endregion

		#region Constructor

		public BackupList()
		{
			Settings oSettings = Settings.GetInstance();
			m_sDumpFilePath = Path.Combine(oSettings._DalvoniaPaths.JobFolder, "BackupList.xml");
			// A missing or non-numeric limit falls back to 100,000 entries.
			if (!int.TryParse(oSettings.GetValue("AppConfig:MaxBackupListEntries", Settings.SettingsType.CONFIGURATION), out nMaxEntriesSize) || nMaxEntriesSize <= 0)
			{
				nMaxEntriesSize = 100000;
			}
		}

		#endregion

		#region Entries

		/// <summary>
		/// Queues the path; true only when it was not queued yet. With bUpdateExisting an entry already
		/// queued is set back to NotProcessed with the new reason, so it is taken again.
		/// </summary>
		public bool AddEntry(FileSystemInfo fsi, bool bUpdateExisting, PendingReason reason)
		{
			string sKey = fsi.FullName.ToLower();
			lock (m_oLock)
			{
				BackupItem oItem;
				if (m_dicItems.TryGetValue(sKey, out oItem))
				{
					if (bUpdateExisting)
					{
						oItem.enumFileStatus = BackupItemStatus.NotProcessed;
						m_dicReasons[sKey] = reason;
					}
					return false;
				}
				if (m_lstKeys.Count >= nMaxEntriesSize)
				{
					bBackupListLimitReached = true;
					return false;
				}
				m_lstKeys.Add(sKey);
				m_dicItems[sKey] = new BackupItem(fsi, BackupItemStatus.NotProcessed);
				m_dicReasons[sKey] = reason;
				return true;
			}
		}

		public void RemoveEntry(FileSystemInfo fsi)
		{
			lock (m_oLock)
			{
				vRemoveKey(fsi.FullName.ToLower());
				bBackupListLimitReached = m_lstKeys.Count >= nMaxEntriesSize;
			}
		}

		/// <summary>
		/// A renamed file keeps its place in the queue under its new path.
		/// </summary>
		public void UpateEntryPath(string sNewPath, string sOldPath, PendingReason reason)
		{
			string sOldKey = sOldPath.ToLower();
			string sNewKey = sNewPath.ToLower();
			lock (m_oLock)
			{
				int nIndex = m_lstKeys.IndexOf(sOldKey);
				if (nIndex < 0)
				{
					return;
				}
				if (m_dicItems.ContainsKey(sNewKey) && sNewKey != sOldKey)
				{
					vRemoveKey(sOldKey);
					return;
				}
				m_dicItems.Remove(sOldKey);
				m_dicReasons.Remove(sOldKey);
				m_lstKeys[nIndex] = sNewKey;
				m_dicItems[sNewKey] = new BackupItem(new FileInfo(sNewPath), BackupItemStatus.NotProcessed);
				m_dicReasons[sNewKey] = reason;
			}
		}

		public int GetCount()
		{
			lock (m_oLock)
			{
				return m_lstKeys.Count;
			}
		}

		private void vRemoveKey(string sKey)
		{
			int nIndex = m_lstKeys.IndexOf(sKey);
			if (nIndex < 0)
			{
				return;
			}
			m_lstKeys.RemoveAt(nIndex);
			m_dicItems.Remove(sKey);
			m_dicReasons.Remove(sKey);
			// Entries behind the walk position move one place up, so the walk does not skip one.
			if (nIndex < m_nCurrentIndex)
			{
				m_nCurrentIndex--;
			}
		}

		#endregion

		#region Walk

		/// <summary>
		/// Puts the walk back at the start and returns the first entry without taking it.
		/// </summary>
		public BackupItem FetchFirst()
		{
			lock (m_oLock)
			{
				m_nCurrentIndex = 0;
				return m_lstKeys.Count > 0 ? m_dicItems[m_lstKeys[0]] : null;
			}
		}

		/// <summary>
		/// The next entry of the walk; null once at the end of the queue, after which the walk
		/// starts over from the first entry.
		/// </summary>
		public BackupItem FetchNextWithReason(out PendingReason reason)
		{
			lock (m_oLock)
			{
				if (m_nCurrentIndex >= m_lstKeys.Count)
				{
					m_nCurrentIndex = 0;
					reason = PendingReason.NotBackedUp;
					return null;
				}
				string sKey = m_lstKeys[m_nCurrentIndex++];
				reason = m_dicReasons[sKey];
				return m_dicItems[sKey];
			}
		}

		public BackupItem GetAt(int index, out PendingReason reason)
		{
			lock (m_oLock)
			{
				if (index < 0 || index >= m_lstKeys.Count)
				{
					reason = PendingReason.NotBackedUp;
					return null;
				}
				reason = m_dicReasons[m_lstKeys[index]];
				return m_dicItems[m_lstKeys[index]];
			}
		}

		#endregion

		#region Dump

		/// <summary>
		/// Writes the queue to BackupList.xml in the job folder: BackupList/Item path= reason=.
		/// </summary>
		public void DumpToDisk()
		{
			try
			{
				XmlDocument xdoc = new XmlDocument();
				XmlElement xeRoot = xdoc.CreateElement("BackupList");
				xdoc.AppendChild(xeRoot);
				lock (m_oLock)
				{
					foreach (string sKey in m_lstKeys)
					{
						XmlElement xeItem = xdoc.CreateElement("Item");
						xeItem.SetAttribute("path", m_dicItems[sKey].fsiFile.FullName);
						xeItem.SetAttribute("reason", m_dicReasons[sKey].ToString());
						xeRoot.AppendChild(xeItem);
					}
					// Saved under the lock too, so a Stop and the worker dumping at once do not
					// write the file together.
					xdoc.Save(m_sDumpFilePath);
				}
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogException("BackupList ... DumpToDisk failed", ex);
			}
		}

		/// <summary>
		/// Queues again the entries the last dump saved; false when there is no dump or it cannot be
		/// read. Files gone since the dump are not queued.
		/// </summary>
		public bool LoadFromDisk()
		{
			if (!File.Exists(m_sDumpFilePath))
			{
				return false;
			}
			try
			{
				XmlDocument xdoc = new XmlDocument();
				xdoc.Load(m_sDumpFilePath);
				eventWaitForBulkProcessing.Reset();
				foreach (XmlElement xeItem in xdoc.SelectNodes("BackupList/Item"))
				{
					string sPath = xeItem.GetAttribute("path");
					if (File.Exists(sPath))
					{
						AddEntry(new FileInfo(sPath), false, (PendingReason)Enum.Parse(typeof(PendingReason), xeItem.GetAttribute("reason")));
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogException("BackupList ... LoadFromDisk failed", ex);
				return false;
			}
			finally
			{
				eventWaitForBulkProcessing.Set();
			}
		}

		/// <summary>
		/// Drops the saved queue and the entries in memory.
		/// </summary>
		public void DeleteDumpData()
		{
			lock (m_oLock)
			{
				m_lstKeys.Clear();
				m_dicItems.Clear();
				m_dicReasons.Clear();
				m_nCurrentIndex = 0;
				bBackupListLimitReached = false;
			}
			if (File.Exists(m_sDumpFilePath))
			{
				File.Delete(m_sDumpFilePath);
			}
		}

		#endregion
	}
}

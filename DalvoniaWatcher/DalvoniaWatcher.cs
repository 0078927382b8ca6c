/*
 * Keeps FileSystemWatchers over the items of an include list and turns their callbacks into the
 * engine's change events. vStartWatcher disposes the previous watchers, builds a new exclusion set
 * from the data XML and the auto-exclude XML, then watches each item not marked exclude="1". Every
 * callback goes through vHandle to a vOn method, which drops excluded paths and raises
 * eventFolderChanged, eventFileChanged or eventFileDeleted. Drive arrivals are reported only when
 * the owner passes its window messages to vHandleDriveChange. oExclusions is read by the callbacks
 * and replaced in a single assignment on each restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using System.Windows.Forms;
using GenieLog;
using Dalvonia;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;

namespace DalvoniaWatcher
{
	/// <summary>
	/// Watches the included folders and files of the data XML, less the excluded and auto-excluded
	/// paths, and raises the changes with the types the engine's handlers take. Drive arrivals come
	/// from the WM_DEVICECHANGE messages handed to vHandleDriveChange.
	/// </summary>
	public class DalvoniaWatcher
	{
		#region Members

		private const int WM_DEVICECHANGE = 0x0219;
		private const int DBT_DEVICEARRIVAL = 0x8000;
		private const int DBT_DEVTYP_VOLUME = 0x00000002;

		private List<FileSystemWatcher> lstWatchers;
		// The scan's exclusion rules: the include list's excluded items and the auto-exclude list.
		private Scanner.ScanOptions oExclusions;

		/// <summary>
		/// Sequential layout mirrors the native volume broadcast header read from LParam, so field
		/// order and sizes must not change.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct DEV_BROADCAST_VOLUME
		{
			public int dbcv_size;
			public int dbcv_devicetype;
			public int dbcv_reserved;
			/// <summary>
			/// Bit i stands for drive letter 'A' + i; for example a mask of 0x8 has bit 3 set and
			/// gives D:\.
			/// </summary>
			public int dbcv_unitmask;
			public short dbcv_flags;
		}

		#endregion

		public DalvoniaWatcher()
		{
			lstWatchers = new List<FileSystemWatcher>();
			oExclusions = new Scanner.ScanOptions();
		}

		public delegate void FolderChanged(FolderChangeEvent e);
		public delegate void FileChanged(FileChangeEvent e);
		public delegate void FileDeleted(DeleteChangeEvent e);

		public event DalvoniaWatcher.FolderChanged eventDriveConected;
		public event DalvoniaWatcher.FileChanged eventFileChanged;
		public event DalvoniaWatcher.FileDeleted eventFileDeleted;
		public event DalvoniaWatcher.FolderChanged eventFolderChanged;

		#region Drives

		/// <summary>
		/// A volume arrival raises eventDriveConected once per drive letter of the unit mask, with
		/// the drive root (for example D:\) in OldPath.
		/// </summary>
		public void vHandleDriveChange(ref Message m)
		{
			// Only arrivals with a payload are handled; removals and other device-change kinds
			// return here.
			if (m.Msg != WM_DEVICECHANGE || m.WParam.ToInt64() != DBT_DEVICEARRIVAL || m.LParam == IntPtr.Zero)
				return;
			DEV_BROADCAST_VOLUME oVolume = (DEV_BROADCAST_VOLUME)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_VOLUME));
			// Only a volume broadcast carries a unit mask; other device types are ignored.
			if (oVolume.dbcv_devicetype != DBT_DEVTYP_VOLUME)
				return;
			for (int i = 0; i < 26; i++)
			{
				if ((oVolume.dbcv_unitmask & (1 << i)) != 0 && eventDriveConected != null)
				{
					string sDrive = (char)('A' + i) + ":\\";
					CoreStaticMembers.ologger.LogToFile("DalvoniaWatcher ... drive connected: " + sDrive, LogActionStatus.Sluggish, LogActionType.Passive);
					FolderChangeEvent oEvent = new FolderChangeEvent();
					oEvent.Event = EventChangeType.NewCreation;
					oEvent.OldPath = new DirectoryInfo(sDrive);
					eventDriveConected(oEvent);
				}
			}
		}

		#endregion

		#region Watching

		/// <summary>
		/// (Re)starts the watchers over the include list. With bDrivesOnly no folder is watched and
		/// only drive arrivals are reported.
		/// </summary>
		public void vStartWatcher(string sDataXMLFilePath, string sAutoExcludeXMLFilePath, bool bDrivesOnly)
		{
			foreach (FileSystemWatcher oOld in lstWatchers)
			{
				oOld.EnableRaisingEvents = false;
				oOld.Dispose();
			}
			lstWatchers.Clear();
			// The set is built in a local and then swapped in, so a callback running during a
			// restart sees the old set or the complete new one, never a half-filled list; with
			// bDrivesOnly it stays empty.
			Scanner.ScanOptions oNewExclusions = new Scanner.ScanOptions();
			if (!bDrivesOnly)
				oNewExclusions.CreateExcludedPathsList(sDataXMLFilePath, sAutoExcludeXMLFilePath);
			oExclusions = oNewExclusions;
			if (bDrivesOnly)
				return;

			foreach (XmlElement oItem in lstReadItems(sDataXMLFilePath))
			{
				// Excluded items are not watched; they only feed the exclusion rules built above.
				if (oItem.GetAttribute("exclude") == "1")
					continue;
				string sPath = DataXMLHandler.sGetFullPath(oItem.GetAttribute("path"));
				try
				{
					FileSystemWatcher oWatcher;
					// Type "0" is a single file: its parent folder is watched with the file name
					// as filter. Any other type is watched as a folder tree.
					if (oItem.GetAttribute("type") == "0")
						oWatcher = new FileSystemWatcher(Path.GetDirectoryName(sPath), Path.GetFileName(sPath));
					else
					{
						oWatcher = new FileSystemWatcher(sPath);
						oWatcher.IncludeSubdirectories = true;
					}
					oWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
					// Each handler reads e inside the lambda, so the path belongs to the callback
					// that fired.
					oWatcher.Created += (s, e) => vHandle(() => vOnCreated(e.FullPath));
					oWatcher.Changed += (s, e) => vHandle(() => vOnChanged(e.FullPath));
					oWatcher.Renamed += (s, e) => vHandle(() => vOnRenamed(e.OldFullPath, e.FullPath));
					oWatcher.Deleted += (s, e) => vHandle(() => vOnDeleted(e.FullPath));
					oWatcher.EnableRaisingEvents = true;
					lstWatchers.Add(oWatcher);
					CoreStaticMembers.ologger.LogToFile("DalvoniaWatcher ... watching: " + sPath, LogActionStatus.Sluggish, LogActionType.Passive);
				}
				catch (Exception ex)
				{
					// A missing or unwatchable path is logged and skipped; the remaining items
					// still get watchers.
					CoreStaticMembers.ologger.LogException("DalvoniaWatcher ... cannot watch: " + sPath, ex);
				}
			}
		}

		private static List<XmlElement> lstReadItems(string sXMLFilePath)
		{
			List<XmlElement> lstItems = new List<XmlElement>();
			// A missing or empty path yields no items, so nothing is watched.
			if (string.IsNullOrEmpty(sXMLFilePath) || !File.Exists(sXMLFilePath))
				return lstItems;
			XmlDocument xdoc = new XmlDocument();
			xdoc.Load(sXMLFilePath);
			// Item elements at any depth are taken, but only those that have a path attribute.
			foreach (XmlNode oNode in xdoc.SelectNodes("//Item[@path]"))
			{
				lstItems.Add((XmlElement)oNode);
			}
			return lstItems;
		}

		#endregion

		#region Changes

		/// <summary>
		/// A handler failure is logged, so it does not end the watcher's thread.
		/// </summary>
		private static void vHandle(Action oChange)
		{
			try
			{
				oChange();
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogException("DalvoniaWatcher ... change handler failed", ex);
			}
		}

		private void vOnCreated(string sPath)
		{
			if (oExclusions.bIsExcluded(sPath))
				return;
			// The path is checked when the event is handled, so an item that is already gone is
			// reported as a created file.
			if (Directory.Exists(sPath))
			{
				// The engine reads a created folder from OldPath.
				if (eventFolderChanged != null)
				{
					FolderChangeEvent oEvent = new FolderChangeEvent();
					oEvent.Event = EventChangeType.NewCreation;
					oEvent.OldPath = new DirectoryInfo(sPath);
					oEvent.NewPath = oEvent.OldPath;
					eventFolderChanged(oEvent);
				}
			}
			else
				vRaiseFileChanged(EventChangeType.NewCreation, sPath, sPath);
		}

		private void vOnChanged(string sPath)
		{
			// Change events on folders are dropped; only files are reported, as Updated.
			if (!oExclusions.bIsExcluded(sPath) && !Directory.Exists(sPath))
				vRaiseFileChanged(EventChangeType.Updated, sPath, sPath);
		}

		/// <summary>
		/// A rename out of the excluded paths is a creation, one into them a deletion.
		/// </summary>
		private void vOnRenamed(string sOldPath, string sNewPath)
		{
			// Both excluded: nothing is raised. Moving into the exclusions counts as a deletion,
			// moving out as a creation.
			bool bOldExcluded = oExclusions.bIsExcluded(sOldPath);
			if (oExclusions.bIsExcluded(sNewPath))
			{
				if (!bOldExcluded)
					vOnDeleted(sOldPath);
				return;
			}
			if (bOldExcluded)
			{
				vOnCreated(sNewPath);
				return;
			}
			if (Directory.Exists(sNewPath))
			{
				if (eventFolderChanged != null)
				{
					FolderChangeEvent oEvent = new FolderChangeEvent();
					oEvent.Event = EventChangeType.Renamed;
					oEvent.OldPath = new DirectoryInfo(sOldPath);
					oEvent.NewPath = new DirectoryInfo(sNewPath);
					eventFolderChanged(oEvent);
				}
			}
			else
				vRaiseFileChanged(EventChangeType.Renamed, sOldPath, sNewPath);
		}

		private void vOnDeleted(string sPath)
		{
			if (oExclusions.bIsExcluded(sPath) || eventFileDeleted == null)
				return;
			// The path is wrapped in FileInfo even for a folder, since a deleted path can no
			// longer be checked.
			DeleteChangeEvent oEvent = new DeleteChangeEvent();
			oEvent.Path = new FileInfo(sPath);
			eventFileDeleted(oEvent);
		}

		/// <summary>
		/// Creation and update pass the same path as old and new; only a rename passes two.
		/// </summary>
		private void vRaiseFileChanged(EventChangeType enumEvent, string sOldPath, string sNewPath)
		{
			if (eventFileChanged == null)
				return;
			FileChangeEvent oEvent = new FileChangeEvent();
			oEvent.Event = enumEvent;
			oEvent.OldPath = new FileInfo(sOldPath);
			oEvent.NewPath = new FileInfo(sNewPath);
			eventFileChanged(oEvent);
		}

		#endregion
	}
}

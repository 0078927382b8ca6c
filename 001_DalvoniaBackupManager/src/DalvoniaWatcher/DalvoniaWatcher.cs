using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using System.Windows.Forms;

namespace DalvoniaWatcher
{
	public class DalvoniaWatcher
	{
		public DalvoniaWatcher()
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public delegate void FolderChanged(FolderChangeEvent e);
		public delegate void FileChanged(FileChangeEvent e);
		public delegate void FileDeleted(DeleteChangeEvent e);

		public event DalvoniaWatcher.FolderChanged eventDriveConected;
		public event DalvoniaWatcher.FileChanged eventFileChanged;
		public event DalvoniaWatcher.FileDeleted eventFileDeleted;
		public event DalvoniaWatcher.FolderChanged eventFolderChanged;
		public void vHandleDriveChange(ref Message m)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public void vStartWatcher(string sDataXMLFilePath, string sAutoExcludeXMLFilePath, bool b)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
	}
}

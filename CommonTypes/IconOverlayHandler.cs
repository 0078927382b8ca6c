using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using GenieLog;

namespace Dalvonia.CommonTypes
{
	/// <summary>
	/// The overlay status of each path the shell shows an icon for, kept in memory and saved to
	/// IconOverlayState.xml in the job folder, from which the next start reloads it.
	/// </summary>
	public class IconOverlayHandler
	{
		#region Members

		private readonly Dictionary<string, IconOverLyStatus> dicStatus = new Dictionary<string, IconOverLyStatus>(StringComparer.OrdinalIgnoreCase);
		private readonly string sStateFilePath;

		#endregion

		public IconOverlayHandler()
		{
			sStateFilePath = Path.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "IconOverlayState.xml");
			if (!File.Exists(sStateFilePath))
				return;
			try
			{
				XmlDocument xdoc = new XmlDocument();
				xdoc.Load(sStateFilePath);
				foreach (XmlElement oItem in xdoc.SelectNodes("Overlay/Item"))
				{
					dicStatus[oItem.GetAttribute("path")] = (IconOverLyStatus)Enum.Parse(typeof(IconOverLyStatus), oItem.GetAttribute("status"));
				}
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogException("IconOverlayHandler ... failed loading " + sStateFilePath, ex);
			}
		}

		public bool bDeleteStatus(string sPath)
		{
			lock (dicStatus)
			{
				return dicStatus.Remove(sPath);
			}
		}

		public bool bSetIconStatus(string sPath, IconOverLyStatus status)
		{
			lock (dicStatus)
			{
				dicStatus[sPath] = status;
			}
			return true;
		}

		public IconOverLyStatus enumGetFileStatus(string sPath)
		{
			IconOverLyStatus status;
			lock (dicStatus)
			{
				return dicStatus.TryGetValue(sPath, out status) ? status : IconOverLyStatus.OLS_NONE;
			}
		}

		/// <summary>
		/// Lists the files now under a directory that was renamed into place, so the caller moves
		/// each one's status over from the old directory.
		/// </summary>
		public void UpdateRemovedDirectoriesOverlay(string sDirectory, ref List<string> lstPopulatedFiles)
		{
			try
			{
				lstPopulatedFiles.AddRange(Directory.GetFiles(sDirectory, "*", SearchOption.AllDirectories));
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogToFile("IconOverlayHandler ... cannot list " + sDirectory + " ... " + ex.Message, LogActionStatus.Sluggish, LogActionType.Passive);
			}
		}

		public void vSaveOverLayStateToDisk()
		{
			XmlDocument xdoc = new XmlDocument();
			XmlElement oRoot = xdoc.CreateElement("Overlay");
			xdoc.AppendChild(oRoot);
			lock (dicStatus)
			{
				foreach (KeyValuePair<string, IconOverLyStatus> oStatus in dicStatus)
				{
					XmlElement oItem = xdoc.CreateElement("Item");
					oItem.SetAttribute("path", oStatus.Key);
					oItem.SetAttribute("status", oStatus.Value.ToString());
					oRoot.AppendChild(oItem);
				}
			}
			Settings.SaveXml(xdoc, sStateFilePath);
		}
	}
}

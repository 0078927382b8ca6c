using System.Collections.Generic;
using System.Xml;
using Dalvonia.DataXMlHandler;

namespace DalvoniaSharedLib
{
	/// <summary>
	/// The include-list items marked for cold storage (Data/Item coldstorage="1"): a file is cold
	/// storage when it is such an item or lies under one.
	/// </summary>
	public class ColdStorageValidator
	{
		private List<string> m_lstColdStoragePaths = new List<string>();

		public ColdStorageValidator(string sDataXMLPath)
		{
			XmlDocument xdoc = new XmlDocument();
			xdoc.Load(sDataXMLPath);
			foreach (XmlElement xeItem in xdoc.SelectNodes("Data/Item[@coldstorage='1']"))
			{
				m_lstColdStoragePaths.Add(DataXMLHandler.sGetFullPath(xeItem.GetAttribute("path")));
			}
		}

		public bool IsColdStorageFile(string sFilePath)
		{
			foreach (string sPath in m_lstColdStoragePaths)
			{
				if (Dalvonia.CommonTypes.Scanner.ScanOptions.bIsUnder(sFilePath, sPath))
				{
					return true;
				}
			}
			return false;
		}
	}
}

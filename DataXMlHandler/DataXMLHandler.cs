using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.CommonTypes;

namespace Dalvonia.DataXMlHandler
{
	/// <summary>
	/// Reads an include list (Data/Item path= type=1 folder|0 file exclude=0|1) and the extension
	/// rules of the settings' Policy.xml (Policy/Type name= thumbnail= stream=, with
	/// Extension name= children). Given Policy.xml itself, its include list is empty.
	/// </summary>
	public class DataXMLHandler
	{
		#region Members

		public Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamRulesExtensions = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
		public List<string> lstIncludedFolders = new List<string>();
		public List<string> lstIncludedFiles = new List<string>();
		public List<string> lstExcludedPaths = new List<string>();

		#endregion

		public DataXMLHandler(string sDataXMLFilePath, BackupList backupList)
		{
			XmlDocument xdoc = new XmlDocument();
			xdoc.Load(sDataXMLFilePath);
			foreach (XmlElement xeItem in xdoc.SelectNodes("Data/Item"))
			{
				string sPath = sGetFullPath(xeItem.GetAttribute("path"));
				if (xeItem.GetAttribute("exclude") == "1")
				{
					lstExcludedPaths.Add(sPath);
				}
				else if (xeItem.GetAttribute("type") == "1")
				{
					lstIncludedFolders.Add(sPath);
				}
				else
				{
					lstIncludedFiles.Add(sPath);
				}
			}
			vLoadRules(CoreStaticMembers.oSettings.PolicyXMLFilePath);
		}

		private void vLoadRules(string sPolicyPath)
		{
			if (!File.Exists(sPolicyPath))
			{
				CoreStaticMembers.ologger.LogToFile("No policy file, no extension rules: " + sPolicyPath);
				return;
			}
			XmlDocument xdoc = new XmlDocument();
			xdoc.Load(sPolicyPath);
			foreach (XmlElement xeType in xdoc.SelectNodes("Policy/Type"))
			{
				FilesExtensions oExtensions = new FilesExtensions();
				oExtensions.bGenerateThumbnail = xeType.GetAttribute("thumbnail") == "1";
				oExtensions.bIsStreamable = xeType.GetAttribute("stream") == "1";
				foreach (XmlElement xeExtension in xeType.SelectNodes("Extension"))
				{
					oExtensions.lstExtensions.Add(xeExtension.GetAttribute("name").ToLower());
				}
				DicStreamRulesExtensions[(FilesExtensionsTypes)Enum.Parse(typeof(FilesExtensionsTypes), xeType.GetAttribute("name"), true)] = oExtensions;
			}
		}

		/// <summary>
		/// A list path made full: environment variables expanded, relative paths under the data
		/// folder, no trailing separator.
		/// </summary>
		public static string sGetFullPath(string sPath)
		{
			sPath = Path.GetFullPath(Path.Combine(Settings.GetInstance().sDataFolder, Environment.ExpandEnvironmentVariables(sPath)));
			return sPath.Length > Path.GetPathRoot(sPath).Length ? sPath.TrimEnd('\\', '/') : sPath;
		}
	}
}

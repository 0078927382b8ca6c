using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Dalvonia.DataXMlHandler;

namespace Dalvonia.CommonTypes
{
	public class Scanner
	{

		/// <summary>
		/// A global exclude rule: a path, or a file-name mask when it holds * or ?.
		/// </summary>
		public class GlobalRuleObj
		{
			public string sPath;
		}

		/// <summary>
		/// What a scan leaves out: the include list's excluded items, the AutoExclude.xml items
		/// (Data/Item path=, a path or a file-name mask such as *.tmp) and the global rules.
		/// </summary>
		public class ScanOptions
		{
			public bool m_bAllowNonLocalDrives;
			private List<string> m_lstExcludedPaths = new List<string>();
			private List<Regex> m_lstExcludedMasks = new List<Regex>();

			public void AddGlobalRules(List<Scanner.GlobalRuleObj> rules)
			{
				foreach (Scanner.GlobalRuleObj rule in rules)
				{
					vAddRule(rule.sPath);
				}
			}

			public void CreateExcludedPathsList()
			{
				Settings oSettings = Settings.GetInstance();
				CreateExcludedPathsList(oSettings.DataXMLFilePath, oSettings.AutoExcludeXMLFilePath);
			}

			/// <summary>
			/// The rules of the given include and auto-exclude lists; a list that is missing adds none.
			/// </summary>
			public void CreateExcludedPathsList(string sDataXMLPath, string sAutoExcludeXMLPath)
			{
				if (File.Exists(sDataXMLPath))
				{
					vAddRulesFromXml(sDataXMLPath, "Data/Item[@exclude='1']");
				}
				if (File.Exists(sAutoExcludeXMLPath))
				{
					vAddRulesFromXml(sAutoExcludeXMLPath, "Data/Item");
				}
			}

			public bool bIsExcluded(string sPath)
			{
				string sName = Path.GetFileName(sPath);
				foreach (Regex mask in m_lstExcludedMasks)
				{
					if (mask.IsMatch(sName))
					{
						return true;
					}
				}
				foreach (string sExcluded in m_lstExcludedPaths)
				{
					if (bIsUnder(sPath, sExcluded))
					{
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// True when sPath is sFolder or lies under it (case-insensitive).
			/// </summary>
			public static bool bIsUnder(string sPath, string sFolder)
			{
				string sPrefix = sFolder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
				return string.Equals(sPath.TrimEnd('\\', '/'), sFolder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
					|| sPath.StartsWith(sPrefix, StringComparison.OrdinalIgnoreCase);
			}

			private void vAddRulesFromXml(string sXmlPath, string sXPath)
			{
				XmlDocument xdoc = new XmlDocument();
				xdoc.Load(sXmlPath);
				foreach (XmlElement xeItem in xdoc.SelectNodes(sXPath))
				{
					vAddRule(xeItem.GetAttribute("path"));
				}
			}

			private void vAddRule(string sRule)
			{
				if (sRule.IndexOfAny(new char[] { '*', '?' }) >= 0)
				{
					m_lstExcludedMasks.Add(new Regex("^" + Regex.Escape(sRule).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
				}
				else
				{
					m_lstExcludedPaths.Add(DataXMLHandler.sGetFullPath(sRule));
				}
			}
		}
	}
}

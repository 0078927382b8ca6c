using System.Xml;
using Dalvonia.CommonTypes;

namespace Dalvonia.DataXMlHandler
{
	public class Policy
	{
		/// <summary>
		/// Writes the rename auto-exclude list (Data/Item path=, the shape the engine reads) from
		/// the RenEx document (RenEx/Item path=), each path made full as the include list's paths
		/// are: environment variables expanded, relative paths under the data folder.
		/// </summary>
		public void GenerateAutoExcludeXML(XmlDocument includeXml, string sOutputPath)
		{
			XmlDocument xdocOutput = new XmlDocument();
			XmlElement xeRoot = xdocOutput.CreateElement("Data");
			xdocOutput.AppendChild(xeRoot);
			foreach (XmlElement xeItem in includeXml.SelectNodes("RenEx/Item"))
			{
				XmlElement xeOut = xdocOutput.CreateElement("Item");
				xeOut.SetAttribute("path", DataXMLHandler.sGetFullPath(xeItem.GetAttribute("path")));
				xeRoot.AppendChild(xeOut);
			}
			Settings.SaveXml(xdocOutput, sOutputPath);
			CoreStaticMembers.ologger.LogToFile("Rename auto-exclude list generated: " + sOutputPath);
		}
	}
}

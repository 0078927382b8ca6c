using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.DataXMlHandler
{
	public class Policy
	{
		public Policy()
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public void GenerateAutoExcludeXML(XmlDocument includeXml, string sOutputPath)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
	}
}

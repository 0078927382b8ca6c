using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;

namespace Dalvonia.DataXMlHandler
{
	public class DataXMLHandler
	{
		public DataXMLHandler(string sPolicyXMLFilePath, BackupList backupList)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamRulesExtensions;
	}
}

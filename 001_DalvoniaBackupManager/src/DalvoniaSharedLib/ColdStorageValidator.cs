using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public class ColdStorageValidator
	{
		public ColdStorageValidator(string sDataXMLPath)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public bool IsColdStorageFile(string sFilePath)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.CommonTypes
{
	public class CSHandler
	{
		public string FilesEncryptionPWD;
		public string HDGUID;
		public CSEFile oGetOnlineInfoForCSEFile(string sFilePath)
		{
			throw new NotImplementedException("Compressor plugin, CES and thumbnails");
		}
		public void vUpdateFileIDFromServer(string sFileID, string sFilePath)
		{
			throw new NotImplementedException("Compressor plugin, CES and thumbnails");
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.DataXMlHandler
{
	public class FilesExtensions
	{
		public bool bGenerateThumbnail;
		public bool bIsStreamable;
		public bool bIsExtensionIncluded(string sExtension)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public static FilesExtensions oSearchForExtensionOnFilesLists(string sExtension, Dictionary<FilesExtensionsTypes, FilesExtensions> dic)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public class FilesReportHelper
	{

		public enum FileState
		{
			Success
		}
	}
}

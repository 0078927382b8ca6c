using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public static class PathHelper
	{
		public static string AddBS(string path)
		{
			throw new NotImplementedException("Build, CI, start and the foundation types");
		}
	}
}

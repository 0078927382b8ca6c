using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public static class JunctionPoint
	{
		public static string GetTarget(string junctionPoint, bool bThrow)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
		public static bool IsReparsePointAccessible(string path)
		{
			throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
		}
	}
}

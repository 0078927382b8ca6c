using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public enum VersionFlags
	{
		VF_IS_COLD_STORAGE,
		VF_RSYNC
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public enum eunmCPUMode
	{
		NormalMode,
		TurboMode
	}
}

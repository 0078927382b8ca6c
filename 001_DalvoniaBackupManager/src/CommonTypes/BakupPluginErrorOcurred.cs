using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using DalvoniaSharedLib;

namespace Dalvonia.CommonTypes
{
	public delegate void BakupPluginErrorOcurred(DalvoniaErrorCodes p0, string p1);
}

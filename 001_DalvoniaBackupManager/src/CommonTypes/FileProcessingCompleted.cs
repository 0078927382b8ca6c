using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using DalvoniaSharedLib;

namespace Dalvonia.CommonTypes
{
	public delegate void FileProcessingCompleted(string p0, DalvoniaErrorCodes p1, bool p2);
}

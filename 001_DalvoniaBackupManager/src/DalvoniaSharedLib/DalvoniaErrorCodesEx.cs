using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public enum DalvoniaErrorCodesEx
	{
		ZE_E_FAIL_BACKUP
	}
}

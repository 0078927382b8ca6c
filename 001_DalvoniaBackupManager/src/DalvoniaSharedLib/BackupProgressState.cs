using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public enum BackupProgressState
	{
		BackingUp,
		BackupOnProcess,
		BackupScanning,
		BackupWaiting,
		Compress,
		PS_CREATING,
		PS_SCAN,
		Searching
	}
}

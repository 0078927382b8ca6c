using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public class BackupStatus
	{
		public BackupStatus()
		{
		}
		public bool bPendingCountLimitReached;
		public double dSpeedinBytes;
		public DateTime dtiLastBackupRun;
		public DateTime dtiNextBackupRun;
		public ProtectionLevel enumCurrentPLevel;
		public int nPendingFilesCount;
		public int nTotalFileBackedUp;
	}
}

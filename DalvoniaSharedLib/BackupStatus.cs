/*
 * A status snapshot: run times, pending and backed-up counts, speed and protection level.
 */
using System;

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

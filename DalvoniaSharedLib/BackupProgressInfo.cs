/*
 * Carries one progress report; the Upload handler stamps LastProgressUpdate on each one it
 * receives.
 */
namespace DalvoniaSharedLib
{
	public class BackupProgressInfo
	{
		public BackupProgressInfo()
		{
		}
		public bool bIsVssProgress;
		public bool bIsXDeltaProgress;
		public double dFileProgressPercentage;
		public BackupProgressState enumProgressState;
		public int nFilesCount;
		public string sFileName;
		public string sFullFileName;
	}
}

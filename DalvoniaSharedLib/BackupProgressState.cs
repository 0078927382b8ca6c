/*
 * The stages a progress report's enumProgressState can hold.
 */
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

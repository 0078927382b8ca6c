/*
 * Why a path is in the backup list. BackupList saves the reason by name and reads it back with
 * Enum.Parse, so renaming a member stops older dumps from loading.
 */
namespace Dalvonia.CommonTypes
{
	public enum PendingReason
	{
		FailedCopy,
		FailedUpload,
		NotBackedUp,
		RetryVSS
	}
}

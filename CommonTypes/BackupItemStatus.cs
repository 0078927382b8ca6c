/*
 * A queued entry's state; NotProcessed is 0, so it is the default value.
 */
namespace Dalvonia.CommonTypes
{
	public enum BackupItemStatus
	{
		NotProcessed,
		Processed
	}
}

/*
 * Pairs a backup item with the reason it was left pending.
 */
namespace Dalvonia.CommonTypes
{
	public class SkippedItems
	{
		public SkippedItems(BackupItem item, PendingReason reason)
		{
			Item = item;
			Reason = reason;
		}
		public BackupItem Item;
		public PendingReason Reason;
	}
}

/*
 * States of an OnlineFile; each one starts as Pending.
 */
namespace Timeline.Online
{
	public enum OnlineFileStatus
	{
		Pending,
		Uploaded
	}
}

/*
 * Statuses a log call can pass; Logger prints the name in brackets.
 */
namespace GenieLog
{
	public enum LogActionStatus
	{
		ActionStart,
		FAILURE,
		Information,
		LAS_SUCCESS,
		Normal,
		s_Completed,
		Sluggish,
		Success
	}
}

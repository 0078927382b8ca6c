/*
 * The kinds of change a file or folder change event reports.
 */
namespace DalvoniaWatcher
{
	public enum EventChangeType
	{
		NewCreation,
		Renamed,
		Updated
	}
}

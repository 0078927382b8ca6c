/*
 * The overlay state IconOverlayHandler keeps per path; it also returns OLS_NONE for paths it does
 * not know.
 */
namespace Dalvonia.CommonTypes
{
	public enum IconOverLyStatus
	{
		OLS_NONE,
		OLS_FOLDER_INCLOUD
	}
}

/*
 * Holds the file state enum for reports, with Success its only value.
 */
namespace DalvoniaSharedLib
{
	public class FilesReportHelper
	{

		public enum FileState
		{
			Success
		}
	}
}

/*
 * Progress callback carrying the current file, that file's percentage and the whole job's
 * percentage.
 */
namespace Dalvonia.CommonTypes
{
	public delegate void ReportProgress(string sFileName, double dPercentage, double dWholePercentage);
}

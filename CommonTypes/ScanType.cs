/*
 * Three scan modes, numbered 0 to 2 in declaration order: Continue, None, Reset.
 */
namespace Dalvonia.CommonTypes
{
	public enum ScanType
	{
		Continue,
		None,
		Reset
	}
}

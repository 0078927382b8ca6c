/*
 * Two CPU modes, numbered in declaration order from 0.
 */
namespace DalvoniaSharedLib
{
	public enum eunmCPUMode
	{
		NormalMode,
		TurboMode
	}
}

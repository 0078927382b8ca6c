/*
 * An extra error code kept apart from DalvoniaErrorCodes.
 */
namespace DalvoniaSharedLib
{
	public enum DalvoniaErrorCodesEx
	{
		ZE_E_FAIL_BACKUP
	}
}

/*
 * Values for BackupStatus.enumCurrentPLevel, numbered in declaration order from HIGH at 0.
 */
namespace DalvoniaSharedLib
{
	public enum ProtectionLevel
	{
		HIGH,
		LOW,
		MEDIUM
	}
}

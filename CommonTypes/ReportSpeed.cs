/*
 * Type of IBackupPlugin.ReportedSpeedEvent, which carries a single double speed value.
 */
namespace Dalvonia.CommonTypes
{
	public delegate void ReportSpeed(double dSpeed);
}

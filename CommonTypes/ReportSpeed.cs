namespace Dalvonia.CommonTypes
{
	public delegate void ReportSpeed(double p0);
}

namespace Dalvonia.CommonTypes
{
	public delegate void ReportProgress(string p0, double p1, double p2);
}

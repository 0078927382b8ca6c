using DalvoniaSharedLib;

namespace Dalvonia.CommonTypes
{
	public delegate void BakupPluginErrorOcurred(DalvoniaErrorCodes p0, string p1);
}

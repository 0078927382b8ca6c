using DalvoniaSharedLib;

namespace Dalvonia.CommonTypes
{
	public delegate void FileProcessingCompleted(string p0, DalvoniaErrorCodes p1, bool p2);
}

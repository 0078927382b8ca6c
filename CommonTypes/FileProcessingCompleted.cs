/*
 * Signature of a plugin's per-file completion event: the file name, the result code and a
 * block-level flag.
 */
using DalvoniaSharedLib;

namespace Dalvonia.CommonTypes
{
	public delegate void FileProcessingCompleted(string sFileName, DalvoniaErrorCodes enumResultErrorCode, bool bIsBlockLevel);
}

/*
 * Signature of a backup plugin's error event, carrying an error code and a message.
 */
using DalvoniaSharedLib;

namespace Dalvonia.CommonTypes
{
	public delegate void BakupPluginErrorOcurred(DalvoniaErrorCodes enumErrorCode, string sErrorMessage);
}

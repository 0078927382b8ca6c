/*
 * Holds what the CES drive has for an original path; CSHandler fills in the size, UTC file time
 * and flags.
 */
using DalvoniaSharedLib;
using Timeline.Online;

namespace Dalvonia.CommonTypes
{
	public class CSEFile
	{
		public CSEFile.CSEOnlineFile OnlineFile;
		public string sOriginalFilePath;

		public class CSEOnlineFile
		{
			public uint FileFlags;
			public long FileModifcationDate;
			public long FileSize;
		}
	}
}

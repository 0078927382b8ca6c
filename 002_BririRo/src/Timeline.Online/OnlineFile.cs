using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Timeline.Online
{
	public class OnlineFile
	{
		public OnlineFile()
		{
			throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
		}
		public string CallBackPath;
		public string CSEEncPWD;
		public string CSEGGUID;
		public bool DisableMerge;
		public string ExifInfostringsAsXML;
		public long FileCompressedSize;
		public long FileCost;
		public string FileDestination;
		public uint FileFlags;
		public string FileHash;
		public long FileModifcationDate;
		public string FileName;
		public long FileOffset;
		public uint FilesAttributes;
		public long FileSize;
		public string FileSource;
		public OnlineFileStatus FileStatus;
		public long FileUnCompressedSize;
		public bool IsDalvoniaDataArchive;
		public bool IsSystemFile;
		public bool IsThumbnailFile;
		public string LargeThumbHash;
		public string MachineKey;
		public OnlineAction OnlineAction;
		public string SmallThumbHash;
		public string SQLQuery;
		public string VSSPath;
	}
}

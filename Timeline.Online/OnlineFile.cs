using System;

namespace Timeline.Online
{
	/// <summary>
	/// One file of an OM request, read from its .gsxml descriptor. Serializable: the OM saves its
	/// list of these as its state file.
	/// </summary>
	[Serializable]
	public class OnlineFile
	{
		public OnlineFile()
		{
			FileStatus = OnlineFileStatus.Pending;
			SQLQuery = string.Empty;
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

using System;
using Dalvonia.CommonTypes;

namespace DalvoniaSharedLib
{
	/// <summary>
	/// Upload() keeps uploading the backup cache until aborted. Upload(bIsThumbs,
	/// bIsDalvoniaDataArchive, sFolder) sends the descriptors of the temp folder (or sFolder)
	/// once: the thumbnails when bIsThumbs, the settings archive when bIsDalvoniaDataArchive.
	/// </summary>
	public class Upload : OnlineHandlerBase
	{
		public DateTime LastProgressUpdate;

		public Upload()
		{
			sActionName = "Upload";
			DicActionAttributes["Folder"] = CoreStaticMembers.oSettings.BackupCacheFolderPath;
			vTrackProgress();
		}

		public Upload(bool bIsThumbs, bool bIsDalvoniaDataArchive, string sFolder)
		{
			sActionName = "UploadTemp";
			DicActionAttributes["Folder"] = string.IsNullOrEmpty(sFolder) ? CoreStaticMembers.oSettings.TempFolderPath : sFolder;
			DicActionAttributes["Thumbs"] = bIsThumbs.ToString();
			DicActionAttributes["Archive"] = bIsDalvoniaDataArchive.ToString();
			vTrackProgress();
		}

		/// <summary>
		/// LastProgressUpdate is the time of the last progress or upload the OM reported.
		/// </summary>
		private void vTrackProgress()
		{
			LastProgressUpdate = DateTime.Now;
			OnlineHandlerActionProgressEvent += delegate (BackupProgressInfo oProgressInfo) { LastProgressUpdate = DateTime.Now; };
			UploadFilesCompleteEvent += delegate (UploadedFileInfo[] arrFiles, DalvoniaErrorCodes[] errorCodes) { LastProgressUpdate = DateTime.Now; };
		}
	}
}

using System.Collections.Generic;
using DalvoniaSharedLib;
using GenieLog;

namespace Timeline.Online
{
	/// <summary>
	/// The storage client API the OM calls. A plugin DLL holds the subclass; the OM creates it by
	/// reflection through its public (LogSettings) constructor. Every call answers with
	/// ERR_OK or the error the OM reports.
	/// </summary>
	public abstract class OnlineHandlerBase
	{
		#region Members

		protected LogSettings oLogSettings;
		protected int nAbortReason;

		#endregion

		public OnlineHandlerBase(LogSettings logSettings)
		{
			oLogSettings = logSettings;
		}

		/// <summary>
		/// Stops the work in progress: calls check bIsAborted and give up.
		/// </summary>
		public void Abort(int nReason)
		{
			nAbortReason = nReason;
		}

		public bool bIsAborted
		{
			get { return nAbortReason != 0; }
		}

		#region Calls

		/// <summary>
		/// Whether the storage holds content of ofFile.FileHash. When held, the content is also
		/// recorded at ofFile.FileDestination and sFileID is its id; otherwise sFileID is the id the
		/// new file gets.
		/// </summary>
		public abstract DalvoniaErrorCodes IsContentHeld(OnlineFile ofFile, out bool bHeld, out string sFileID);

		public abstract DalvoniaErrorCodes UploadFile(string sLocalPath, OnlineFile ofFile);

		/// <summary>
		/// Uploads one zip of several files; each entry is named by its file's CallBackPath less
		/// colons.
		/// </summary>
		public abstract DalvoniaErrorCodes UploadBundle(string sZipPath, List<OnlineFile> lstFiles);

		/// <summary>
		/// Deletes the file backed up from sPath; with no path, every file whose path or one of
		/// whose folders has the path hash sPathHash (HashGenerator.sComputeHashForString).
		/// </summary>
		public abstract DalvoniaErrorCodes DeleteFile(string sPath, string sPathHash);

		/// <summary>
		/// Renames the file, or every file of the folder, backed up from sOldPath to sNewPath.
		/// </summary>
		public abstract DalvoniaErrorCodes RenameFile(string sOldPath, string sNewPath);

		/// <summary>
		/// Adds the storage paths ("/" + destination) of the files deleted on the web since the last
		/// call.
		/// </summary>
		public abstract DalvoniaErrorCodes GetWebDeletedFiles(List<string> lstDeletedFiles);

		/// <summary>
		/// The account's user flags, and whether they changed since the last call.
		/// </summary>
		public abstract DalvoniaErrorCodes GetUserFlags(out int nFlags, out bool bChanged);

		#endregion
	}
}

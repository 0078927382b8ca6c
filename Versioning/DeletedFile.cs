namespace Dalvonia.Versioning
{
	/// <summary>
	/// A backed-up file whose original is gone, as the purge sends it and the rename detector
	/// matches it. A folder deleted under the watcher is queued with only its path hash in the
	/// two identifiers.
	/// </summary>
	public class DeletedFile
	{
		#region Members
		/// <summary>The versioning key: HashGenerator.sComputeHashForString of the full path.</summary>
		public string sPathHash;
		/// <summary>The name the storage knows the file by: the same path hash, which names its descriptor.</summary>
		public string sFileID;
		public long lFileSize;
		/// <summary>UTC write time of the backed-up version, as a Windows FILETIME.</summary>
		public long lModificationDate;
		public string sFilePath;
		public long nFileFlags;
		/// <summary>UTC time the deletion was found, as a Windows FILETIME.</summary>
		public long lDeletionDate;
		/// <summary>UTC time the version was recorded, as a Windows FILETIME.</summary>
		public long lBackupDate;
		#endregion

		public DeletedFile(string sPathHash, string sFileID, long lFileSize, long lModificationDate, string sFilePath, long nFileFlags, long lDeletionDate, long lBackupDate)
		{
			this.sPathHash = sPathHash;
			this.sFileID = sFileID;
			this.lFileSize = lFileSize;
			this.lModificationDate = lModificationDate;
			this.sFilePath = sFilePath;
			this.nFileFlags = nFileFlags;
			this.lDeletionDate = lDeletionDate;
			this.lBackupDate = lBackupDate;
		}
	}
}

/*
 * One uploaded file the OM reports; the archive manager decodes sFileName from Base64 as UTF-8.
 */
namespace DalvoniaSharedLib
{
	public class UploadedFileInfo
	{
		public UploadedFileInfo()
		{
		}
		public long lFileSize;
		public long lModificationDate;
		public int nFileFlags;
		public string sCachePath;
		public string sFileGUID;
		public string sFileName;
	}
}

namespace Dalvonia.Versioning
{
	/// <summary>
	/// One rename: full old and new paths, of a file or of a folder.
	/// </summary>
	public class RenamedPath
	{
		public RenamedPath()
		{
		}
		public string sNewFilePath;
		public string sOldFilePath;
	}
}

using System;

namespace Dalvonia.Versioning
{
	/// <summary>
	/// One rename: full old and new paths. A folder's paths end with a separator.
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

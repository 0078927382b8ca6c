using System.Collections.Generic;
using Dalvonia.Versioning;

namespace DalvoniaSharedLib
{
	/// <summary>
	/// Renames files and folders on the storage.
	/// </summary>
	public class Rename : OnlineHandlerBase
	{
		public Rename(List<RenamedPath> lstRenamedFiles)
		{
			sActionName = "Rename";
			foreach (RenamedPath oRenamed in lstRenamedFiles)
			{
				lstActionItems.Add(new Dictionary<string, string> { { "Path", oRenamed.sOldFilePath }, { "NewPath", oRenamed.sNewFilePath } });
			}
		}
	}
}

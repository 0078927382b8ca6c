using System.Collections.Generic;

namespace DalvoniaSharedLib
{
	/// <summary>
	/// Removes the listed paths from the storage.
	/// </summary>
	public class RemoveFile : OnlineHandlerBase
	{
		public RemoveFile(List<string> lstRemovedFiles)
		{
			sActionName = "Remove";
			foreach (string sPath in lstRemovedFiles)
			{
				lstActionItems.Add(new Dictionary<string, string> { { "Path", sPath } });
			}
		}
	}
}

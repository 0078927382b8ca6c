using System.Collections.Generic;
using Dalvonia.Versioning;

namespace DalvoniaSharedLib
{
	/// <summary>
	/// Purges deleted files from the storage: by path, or by path hash for a deleted folder
	/// (queued without a path).
	/// </summary>
	public class Delete : OnlineHandlerBase
	{
		public Delete(List<DeletedFile> lstDeletedFiles)
		{
			sActionName = "Delete";
			foreach (DeletedFile oDeleted in lstDeletedFiles)
			{
				lstActionItems.Add(new Dictionary<string, string> { { "Path", oDeleted.sFilePath }, { "ID", oDeleted.sPathHash } });
			}
		}
	}
}

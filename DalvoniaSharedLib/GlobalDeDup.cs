using Dalvonia.CommonTypes;

namespace DalvoniaSharedLib
{
	/// <summary>
	/// Each request asks the storage about the descriptors waiting in DeDupTemp.
	/// </summary>
	public class GlobalDeDup : OnlineHandlerBase
	{
		public GlobalDeDup()
		{
			sActionName = "CheckDeDup";
			DicActionAttributes["Folder"] = CoreStaticMembers.oSettings.DeDupTempFolderPath;
		}
	}
}

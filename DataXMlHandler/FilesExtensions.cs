using System.Collections.Generic;
using System.IO;

namespace Dalvonia.DataXMlHandler
{
	/// <summary>
	/// One extension group of Policy.xml: its extensions (lower-cased, with the dot) and whether
	/// its files get thumbnails and are streamable.
	/// </summary>
	public class FilesExtensions
	{
		public bool bGenerateThumbnail;
		public bool bIsStreamable;
		public List<string> lstExtensions = new List<string>();

		public bool bIsExtensionIncluded(string sExtension)
		{
			return lstExtensions.Contains(sExtension.ToLower());
		}

		/// <summary>
		/// The group holding the extension, or null when no group does.
		/// </summary>
		public static FilesExtensions oSearchForExtensionOnFilesLists(string sExtension, Dictionary<FilesExtensionsTypes, FilesExtensions> dic)
		{
			if (dic == null)
			{
				return null;
			}
			foreach (FilesExtensions oExtensions in dic.Values)
			{
				if (oExtensions.bIsExtensionIncluded(sExtension))
				{
					return oExtensions;
				}
			}
			return null;
		}
	}
}

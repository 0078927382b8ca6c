using System.IO;

namespace DalvoniaSharedLib
{
	public static class PathHelper
	{
		/// <summary>
		/// The path with one trailing separator (the system's, unless it already ends in either kind).
		/// </summary>
		public static string AddBS(string path)
		{
			if (path.EndsWith("\\") || path.EndsWith("/"))
			{
				return path;
			}
			return path + Path.DirectorySeparatorChar;
		}
	}
}

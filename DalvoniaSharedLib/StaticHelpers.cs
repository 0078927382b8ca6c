using System.IO;

namespace DalvoniaSharedLib
{
	public static class StaticHelpers
	{
		/// <summary>
		/// A plain (uncompressed) copy is good when the destination exists with the source's length.
		/// </summary>
		public static bool VerifyNormalCopyResult(string source, string destination)
		{
			FileInfo fiSource = new FileInfo(source);
			FileInfo fiDestination = new FileInfo(destination);
			return fiSource.Exists && fiDestination.Exists && fiSource.Length == fiDestination.Length;
		}
	}
}

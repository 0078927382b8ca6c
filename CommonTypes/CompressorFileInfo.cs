/*
 * Describes one file handed to IBackupPlugin.vProcessFile: its source, its original path, and its
 * block-level and cost options, all as plain public fields.
 */
using System.IO;

namespace Dalvonia.CommonTypes
{
	public class CompressorFileInfo
	{
		public CompressorFileInfo()
		{
		}
		public bool bIsBlockLevel;
		public bool bIsBlockLevelRSync;
		public bool bIsBlockSource;
		public bool bUseThisFileCost;
		public long nFileCost;
		public string sCustomExtension;
		public string sOriginalFilePath;
		public FileInfo SourceFileInfo;
		public string sVolumeSource;
	}
}

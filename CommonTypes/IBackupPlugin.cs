/*
 * The contract a backup plugin meets. The caller gives it settings and streaming rules, then calls
 * one of the three vProcessFile overloads (by CompressorFileInfo, by original path plus volume
 * path, or by FileSystemInfo) or sProcessVSSFileForCES. Each of these returns a string and sets an
 * out flag. vPause and vResume control work in progress, and four events report errors, per-file
 * completion, progress and speed.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DalvoniaSharedLib;
using Dalvonia.DataXMlHandler;

namespace Dalvonia.CommonTypes
{
	public interface IBackupPlugin
	{
		Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamingRulesExtensionsTypes { set; }
		string Hash { get; }
		string LargeThumbnailHash { get; set; }
		string SmallThumbnailHash { get; set; }
		event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;
		event FileProcessingCompleted FileProcessingCompletedEvent;
		event ReportProgress ReportedProgressEvent;
		event ReportSpeed ReportedSpeedEvent;
		bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo info = null);
		bool bSetSettings(XmlDocument xdocSettings);
		string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);
		/// <summary>
		/// The trailing parameters of every processing method are optional, so callers may omit the
		/// validator, the copy-only switch and the server file id.
		/// </summary>
		string vProcessFile(CompressorFileInfo file, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);
		string vProcessFile(string sOriginalFilePath, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);
		void vPause();
		void vResume();
		string vProcessFile(FileSystemInfo fsiFile, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using DalvoniaSharedLib;

namespace Dalvonia.BackupManager
{
    internal class FilesCompressor : IBackupPlugin
    {
        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;
        public event FileProcessingCompleted FileProcessingCompletedEvent;
        public event ReportProgress ReportedProgressEvent;
        public event ReportSpeed ReportedSpeedEvent;

        Dictionary<FilesExtensionsTypes, FilesExtensions> IBackupPlugin.DicStreamingRulesExtensionsTypes { set { throw new NotImplementedException("Compressor plugin, CES and thumbnails"); } }
        string IBackupPlugin.Hash { get { throw new NotImplementedException("Compressor plugin, CES and thumbnails"); } }
        string IBackupPlugin.LargeThumbnailHash { get { throw new NotImplementedException("Compressor plugin, CES and thumbnails"); } set { throw new NotImplementedException("Compressor plugin, CES and thumbnails"); } }
        string IBackupPlugin.SmallThumbnailHash { get { throw new NotImplementedException("Compressor plugin, CES and thumbnails"); } set { throw new NotImplementedException("Compressor plugin, CES and thumbnails"); } }

        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo info = null)
        {
            throw new NotImplementedException("Compressor plugin, CES and thumbnails");
        }

        public bool bSetSettings(XmlDocument xdocSettings)
        {
            throw new NotImplementedException("Compressor plugin, CES and thumbnails");
        }

        public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            throw new NotImplementedException("Compressor plugin, CES and thumbnails");
        }

        public string vProcessFile(CompressorFileInfo file, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            throw new NotImplementedException("Compressor plugin, CES and thumbnails");
        }

        public string vProcessFile(string sOriginalFilePath, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            throw new NotImplementedException("Compressor plugin, CES and thumbnails");
        }

        public string vProcessFile(FileSystemInfo fsiFile, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            throw new NotImplementedException("Compressor plugin, CES and thumbnails");
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using DalvoniaSharedLib;
using Ionic.Zip;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Writes the files the storage lacks into the destination folder (the backup cache, or the
    /// CES drive): each source becomes a one-entry zip, AES-256 encrypted when the settings ask
    /// for it, or a plain copy for block-level bases and streamed files.
    /// </summary>
    internal class FilesCompressor : IBackupPlugin
    {
        #region Members

        private string sHash = string.Empty;
        private string sSmallThumbnailHash = string.Empty;
        private string sLargeThumbnailHash = string.Empty;
        private Dictionary<FilesExtensionsTypes, FilesExtensions> _DicStreamingRulesExtensionsTypes;

        private string sDestinationFolderPath;
        private int nCopyBufferSize;
        private bool bIsMachineEncrypted;
        private string sFlatEncryptionPassWord;
        private string sHashedEncryptionPassWord;

        // The file in hand: the one read (a delta or a base for block-level files), the one it
        // stands for, and what was made of it.
        private FileInfo fsiSourceFile;
        private string sOriginalFilePath;
        private string sVssSourcePath = string.Empty;
        private string sFileIDFromServerForFile;
        private bool bIsPacked;
        private bool bIsEncryptedFile;
        private HashGenerator oHashGenerator;

        private bool bOperationPaused;
        private bool bAbrotFileCalled;

        // The engine calls from its worker and its duplicate-check threads; the fields above hold
        // one file, so one call runs at a time.
        private readonly object oProcessLock = new object();

        #endregion

        #region IBackupPlugin properties

        string IBackupPlugin.Hash
        {
            get
            {
                // As in the hash plugin, an empty hash means no file was read to its end since
                // the last failure.
                if (sHash == "")
                {
                    throw new InvalidOperationException("Hash is not ready");
                }
                return sHash;
            }
        }

        string IBackupPlugin.SmallThumbnailHash
        {
            get { return sSmallThumbnailHash; }
            set { sSmallThumbnailHash = value; }
        }

        string IBackupPlugin.LargeThumbnailHash
        {
            get { return sLargeThumbnailHash; }
            set { sLargeThumbnailHash = value; }
        }

        Dictionary<FilesExtensionsTypes, FilesExtensions> IBackupPlugin.DicStreamingRulesExtensionsTypes
        {
            set { _DicStreamingRulesExtensionsTypes = value; }
        }

        #endregion

        #region Processing

        public string vProcessFile(FileSystemInfo fsiFile, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            lock (oProcessLock)
            {
                return sProcess(fsiFile.FullName, (FileInfo)fsiFile, string.Empty, null, sDestination, bGenerateMetaData, out bAborted, CSVal, bCopyOnly, sFileIDFromServer);
            }
        }

        public string vProcessFile(string sOriginalFilePath, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            lock (oProcessLock)
            {
                return sProcess(sOriginalFilePath, new FileInfo(sOriginalFilePath), sVolumePath, null, sDestination, bGenerateMetaData, out bAborted, CSVal, bCopyOnly, sFileIDFromServer);
            }
        }

        /// <summary>
        /// A snapshot file bound for the CES drive is packed like any other snapshot file.
        /// </summary>
        public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return vProcessFile(sFileName, sVolumePath, sDestination, bGenerateMetaData, out bAborted, CSVal, bCopyOnly, sFileIDFromServer);
        }

        /// <summary>
        /// Block-level sources: the base or the delta in SourceFileInfo stands for
        /// sOriginalFilePath, which is the name reported back.
        /// </summary>
        public string vProcessFile(CompressorFileInfo file, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            lock (oProcessLock)
            {
                return sProcess(file.sOriginalFilePath, file.SourceFileInfo, file.sVolumeSource, file, sDestination, bGenerateMetaData, out bAborted, CSVal, bCopyOnly, sFileIDFromServer);
            }
        }

        /// <summary>
        /// Reads the source (from the volume path when one is given) buffer by buffer, hashing it
        /// and writing it into Path.Combine(DestinationFolderPath, sDestination), with the
        /// source's extension added when sDestination has none. Returns the path written, or an
        /// empty string when the file failed or was paused.
        /// </summary>
        private string sProcess(string sOriginal, FileInfo fiSource, string sVolumePath, CompressorFileInfo info, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal, bool bCopyOnly, string sFileIDFromServer)
        {
            CoreStaticMembers.ologger.LogToFile("BEGIN Compressing the file : " + sOriginal);
            bAborted = false;
            bAbrotFileCalled = false;
            sOriginalFilePath = sOriginal;
            fsiSourceFile = fiSource;
            sVssSourcePath = sVolumePath ?? string.Empty;
            sFileIDFromServerForFile = sFileIDFromServer;
            bool bIsBlockLevel = (info != null && info.bIsBlockLevel);

            // A streamed file is sent as it is, as the hash plugin's flags say; a copy-only call
            // writes the block-level base unchanged.
            bIsPacked = !bCopyOnly && !bIsStreamedAsIs(fiSource);
            bIsEncryptedFile = bIsPacked && bIsMachineEncrypted && !string.IsNullOrEmpty(sFlatEncryptionPassWord);

            string sOutput = Path.Combine(sDestinationFolderPath, sDestination);
            if (string.IsNullOrEmpty(Path.GetExtension(sDestination)))
            {
                sOutput += fiSource.Extension;
            }

            string sReadPath = string.IsNullOrEmpty(sVolumePath) ? fiSource.FullName : sVolumePath;
            FileStream fsSource = null;
            FileStream fsOutput = null;
            ZipOutputStream zipOutput = null;
            oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());

            try
            {
                ReportedProgressEvent(sOriginal, 0, 100);
                fsSource = new FileStream(sReadPath, FileMode.Open, FileAccess.Read, FileShare.Read, nCopyBufferSize, FileOptions.SequentialScan);
            }
            catch (Exception ex)
            {
                // Unopened: missing (from the snapshot when one was given), denied or locked.
                CoreStaticMembers.ologger.LogToFile("Exception while opening for Compress : " + sReadPath + " " + ex.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
                sHash = string.Empty;
                FileProcessingCompletedEvent(sOriginal, (ex is FileNotFoundException && !string.IsNullOrEmpty(sVolumePath)) ? DalvoniaErrorCodes.SelectedFileNotFoundInVolume : DalvoniaErrorCodes.SelectedFileUnavailable, bIsBlockLevel);
                return string.Empty;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sOutput));
                fsOutput = new FileStream(sOutput, FileMode.Create, FileAccess.Write);
                Stream sWriter = fsOutput;
                if (bIsPacked)
                {
                    zipOutput = new ZipOutputStream(fsOutput, true);
                    if (bIsEncryptedFile)
                    {
                        zipOutput.Password = sFlatEncryptionPassWord;
                        zipOutput.Encryption = EncryptionAlgorithm.WinZipAes256;
                    }
                    ZipEntry oEntry = zipOutput.PutNextEntry(Path.GetFileName(sOriginal));
                    oEntry.SetEntryTimes(fiSource.CreationTimeUtc, fiSource.LastAccessTimeUtc, fiSource.LastWriteTimeUtc);
                    sWriter = zipOutput;
                }

                long lTotalBytesRead = 0;
                byte[] buffer = new byte[nCopyBufferSize];
                while (true)
                {
                    ThMonitor();
                    // As in the hash plugin: a pause reports bAborted so the caller retries the
                    // file; an abort of this file does not, and clears the pause flag.
                    if (bOperationPaused)
                    {
                        if (!bAbrotFileCalled)
                        {
                            bAborted = true;
                        }
                        else
                        {
                            bOperationPaused = false;
                        }
                        vCloseAndDelete(zipOutput, fsOutput, sOutput);
                        zipOutput = null;
                        fsOutput = null;
                        return string.Empty;
                    }
                    int nBytesRead = fsSource.Read(buffer, 0, buffer.Length);
                    if (nBytesRead <= 0)
                    {
                        oHashGenerator.vComputeSubHash(buffer, 0, true);
                        break;
                    }
                    oHashGenerator.vComputeSubHash(buffer, nBytesRead, false);
                    sWriter.Write(buffer, 0, nBytesRead);
                    lTotalBytesRead += nBytesRead;
                    ReportedProgressEvent(sOriginal, (System.Convert.ToDouble(lTotalBytesRead) / fsSource.Length) * 100, 100);
                }

                if (zipOutput != null)
                {
                    zipOutput.Dispose();
                    zipOutput = null;
                }
                fsOutput.Close();
                fsOutput = null;
                if (!bIsPacked)
                {
                    // A copy keeps the source's time, as the zip entry does.
                    File.SetLastWriteTimeUtc(sOutput, fiSource.LastWriteTimeUtc);
                }
                sHash = oHashGenerator.ToString();

                if (bGenerateMetaData)
                {
                    bool bIsColdStorageFile = (CSVal != null && Settings.ValidateColdStorageitem(CSVal.IsColdStorageFile(sOriginal)));
                    if (!bGenerateMetaDataFile(sOutput + ".gsxml", false, string.Empty, bIsColdStorageFile, info))
                    {
                        throw new Exception("The descriptor was not written");
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Compressing " + sOriginal + " : " + ex.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
                vCloseAndDelete(zipOutput, fsOutput, sOutput);
                sHash = string.Empty;
                FileProcessingCompletedEvent(sOriginal, (ex is IOException) ? DalvoniaErrorCodes.SelectedFileUnavailable : DalvoniaErrorCodes.ErrCompressWithfile, bIsBlockLevel);
                return string.Empty;
            }
            finally
            {
                fsSource.Close();
                CoreStaticMembers.ologger.LogToFile("END Compressing the file : " + sOriginal);
            }

            FileProcessingCompletedEvent(sOriginal, DalvoniaErrorCodes.ERR_OK, bIsBlockLevel);
            return sOutput;
        }

        /// <summary>
        /// True when streaming is on and the extension's rule streams the file: such files are
        /// neither compressed nor encrypted (a thumbnail type too large for a thumbnail is not
        /// streamed), as the hash plugin's descriptor flags say.
        /// </summary>
        private bool bIsStreamedAsIs(FileInfo fiSource)
        {
            if (!Settings.GetInstance()._Configurations.EnableStream)
            {
                return false;
            }
            FilesExtensions extensions = FilesExtensions.oSearchForExtensionOnFilesLists(fiSource.Extension.ToLower(), _DicStreamingRulesExtensionsTypes);
            if (extensions == null)
            {
                return false;
            }
            return extensions.bIsStreamable && !(extensions.bGenerateThumbnail && !Settings.NeedGenerateThumb(fiSource.Length));
        }

        private void vCloseAndDelete(ZipOutputStream zipOutput, FileStream fsOutput, string sOutput)
        {
            try
            {
                if (zipOutput != null) zipOutput.Dispose();
                if (fsOutput != null) fsOutput.Close();
                File.Delete(sOutput);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Cannot remove the partial file : " + sOutput + " " + ex.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
            }
        }

        #endregion

        #region Metadata

        /// <summary>
        /// Writes the descriptor of the file just written, in the OnlineApi/GSXml form the hash
        /// plugin writes and the online manager reads. The data file is the descriptor's path
        /// less ".gsxml"; info, when given, names the original file and the block-level kind.
        /// </summary>
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo info = null)
        {
            try
            {
                if (string.IsNullOrEmpty(sHash))
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to calculate hash for file:" + sOriginalFilePath, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.INFO);
                    return false;
                }
                string sOriginal = (info != null) ? info.sOriginalFilePath : sOriginalFilePath;
                FileInfo fiOriginal = new FileInfo(sOriginal);
                FileInfo fiData = new FileInfo(Path.Combine(Path.GetDirectoryName(sMetaDataFilePath), Path.GetFileNameWithoutExtension(sMetaDataFilePath)));
                fsiSourceFile.Refresh();

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.AppendChild(xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null));
                XmlElement xeRootElement = xmlDoc.CreateElement("OnlineApi");
                xmlDoc.AppendChild(xeRootElement);
                XmlElement xeMainElement = xmlDoc.CreateElement("GSXml");
                xeRootElement.AppendChild(xeMainElement);

                // The remote name is the original path in slashes without the drive colon, with
                // the block-level custom extension (".zxd" for deltas) or the thumbnail's.
                string sRemoteExtension = (bIsThumbnail ? sThumbnailExtension : (info != null ? info.sCustomExtension : null)) ?? string.Empty;
                long nFileCost = (info != null && info.bUseThisFileCost) ? info.nFileCost : fsiSourceFile.Length;

                FileFlags oFileFlags = new FileFlags();
                oFileFlags.IsCompressed = bIsPacked;
                oFileFlags.IsEncrypted = bIsEncryptedFile;
                oFileFlags.IsHybrid = Settings.GetInstance()._Configurations.EnbaleHybridBackup;
                oFileFlags.IsColdStorage = bIsColdStorage;
                if (info != null && info.bIsBlockLevel)
                {
                    oFileFlags.Flags |= (int)FileFlags.FlagsNumbers.BlockLevel;
                    if (!info.bIsBlockSource)
                    {
                        oFileFlags.Flags |= (int)FileFlags.FlagsNumbers.DeltaFile;
                    }
                    if (info.bIsBlockLevelRSync)
                    {
                        oFileFlags.Flags |= (int)FileFlags.FlagsNumbers.RSyncDelta;
                    }
                }

                vAddElement(xeMainElement, "SourcePath", fiData.Name);
                vAddElement(xeMainElement, "DestinationPath", sOriginal.Replace(@"\", "/").Replace(":", "") + sRemoteExtension);
                vAddElement(xeMainElement, "IsSystemFile", "False");
                vAddElement(xeMainElement, "IsThumbnail", bIsThumbnail.ToString());
                vAddElement(xeMainElement, "UploadSize", fiData.Length.ToString());
                vAddElement(xeMainElement, "UncompressedSize", fiOriginal.Length.ToString());
                vAddElement(xeMainElement, "CompressedSize", fiData.Length.ToString());
                vAddElement(xeMainElement, "FileCost", nFileCost.ToString());
                // As in the hash plugin, an encrypted file's hash carries the hashed password.
                vAddElement(xeMainElement, "FileHash", bIsEncryptedFile ? sHash.ToUpper() + "_" + sHashedEncryptionPassWord : sHash.ToUpper());
                vAddElement(xeMainElement, "FileModificationDate", fiOriginal.LastWriteTimeUtc.ToFileTimeUtc().ToString());
                vAddElement(xeMainElement, "FileAttributes", Convert.ToInt32(fiOriginal.Attributes).ToString());
                vAddElement(xeMainElement, "Flags", oFileFlags.Flags.ToString());
                vAddElement(xeMainElement, "CallbackPath", sOriginal);
                vAddElement(xeMainElement, "VssPath", string.IsNullOrEmpty(sVssSourcePath) ? fsiSourceFile.FullName : sVssSourcePath);
                if (!string.IsNullOrEmpty(sFileIDFromServerForFile))
                {
                    vAddElement(xeMainElement, "FileID", sFileIDFromServerForFile);
                }

                CoreStaticMembers.ologger.LogToFile("Flags for the file :" + sOriginal + " --- " + oFileFlags.Flags.ToString(), GenieLog.LogActionStatus.Success, GenieLog.LogActionType.INFO);
                Settings.SaveXml(xmlDoc, sMetaDataFilePath);
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Generating GSXMl for File: " + sOriginalFilePath + " " + ex.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
                return false;
            }
        }

        private static void vAddElement(XmlElement xeParent, string sName, string sValue)
        {
            XmlElement xeElement = xeParent.OwnerDocument.CreateElement(sName);
            xeElement.InnerText = sValue;
            xeParent.AppendChild(xeElement);
        }

        #endregion

        #region Settings and control

        /// <summary>
        /// All five settings nodes must exist. A relative destination folder is under the data
        /// folder. A missing node is reported through the error event and returns false.
        /// </summary>
        public bool bSetSettings(XmlDocument xdocSettings)
        {
            try
            {
                string sFolder = xdocSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText.Replace('\\', Path.DirectorySeparatorChar);
                sDestinationFolderPath = Path.GetFullPath(Path.Combine(Settings.GetInstance().sDataFolder, sFolder));
                nCopyBufferSize = System.Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CopyBufferSize").InnerText);
                bIsMachineEncrypted = (xdocSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText == "True");
                sFlatEncryptionPassWord = xdocSettings.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText;
                sHashedEncryptionPassWord = xdocSettings.SelectSingleNode("Root/Settings/HasedEncryptionPassWord").InnerText;
                return true;
            }
            catch (Exception ex)
            {
                BakupPluginErrorOcurredEvent(DalvoniaErrorCodes.FileSettingsNotFound, ex.Message);
                return false;
            }
        }

        public void vPause()
        {
            bAbrotFileCalled = false;
            bOperationPaused = true;
        }

        public void vResume()
        {
            bOperationPaused = false;
        }

        /// <summary>
        /// Called once per buffer to throttle CPU and disk use outside turbo mode.
        /// </summary>
        public void ThMonitor()
        {
            if (CoreStaticMembers.oSettings.CPUMode != eunmCPUMode.TurboMode)
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Stops the file in hand only (the path comparison ignores case).
        /// </summary>
        public void vAbortFile(string sFilePath)
        {
            if (sOriginalFilePath != null && sOriginalFilePath.ToLower() == sFilePath.ToLower())
            {
                bAbrotFileCalled = true;
                bOperationPaused = true;
            }
        }

        #endregion

        #region EventHandling
        public event ReportSpeed ReportedSpeedEvent;
        public event ReportProgress ReportedProgressEvent;
        public event FileProcessingCompleted FileProcessingCompletedEvent;
        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;
        #endregion
    }
}

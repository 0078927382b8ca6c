/*
 * Computes an MD5 hash of one file per call and builds the XML metadata record a backup upload
 * uses, as a backup plugin behind IBackupPlugin. vProcessFile reads the file either from its
 * normal path or from a shadow-copy volume path through a COM stream, and passes fixed-size blocks
 * to a HashGenerator while raising progress and completion events. bGenerateMetaDataFile must run
 * after vProcessFile, because it reads the source file, hash, streamable flag and volume path that
 * the last vProcessFile call left in instance fields. bSetSettings must run first to supply the
 * block size and encryption values. vPause, vResume and vAbortFile change flags that the read loop
 * checks before each block.
 */
using System;
using System.Collections.Generic;
using Dalvonia.DataXMlHandler;
using System.Xml;
using System.IO;
using System.Threading;
using DalvoniaSharedLib;
using Dalvonia.CommonTypes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Keeps per-file state in fields between calls, so one instance handles one file at a time,
    /// and a metadata call refers to whichever file was hashed last.
    /// </summary>
    internal class FilesHashGenerator : IBackupPlugin
    {
        /// <summary>
        /// Empty means no usable hash: it is reset to empty on every failure path, and the Hash
        /// getter refuses to return it while it is empty.
        /// </summary>
        private string sHash = string.Empty;
        private string sSmallThumbnailHash = string.Empty;
        private string sLargeThumbnailHash = string.Empty;
        /// <summary>
        /// Callers that read this before a successful vProcessFile, or after a failed one, get an
        /// InvalidOperationException instead of an empty string.
        /// </summary>
        string IBackupPlugin.Hash
        {
            get
            {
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

        /// <summary>
        /// Extension rules used to decide whether a file counts as streamable and whether it
        /// qualifies for a thumbnail; both vProcessFile overloads and bGenerateMetaDataFile look
        /// the file's lower-cased extension up here.
        /// </summary>
        Dictionary<FilesExtensionsTypes, FilesExtensions> IBackupPlugin.DicStreamingRulesExtensionsTypes
        {
            set { _DicStreamingRulesExtensionsTypes = value; }
        }

        /// <summary>
        /// Size of each read block in bytes, loaded by bSetSettings; it is also passed to
        /// FileStream as its internal buffer size.
        /// </summary>
        private int nCopyBufferSize;
        private bool bIsMachineEncrypted;
        private string sFlatEncryptionPassWord;
        /// <summary>
        /// Appended to the upper-cased file hash in the FileHash metadata element for encrypted
        /// files that are not streamed.
        /// </summary>
        private string sHashedEncryptionPassWord;
        private FileInfo fsiSourceFile;
        private byte[] buffer;
        /// <summary>
        /// Set only by the volume-path overload and consumed once by bGenerateMetaDataFile, which
        /// then clears it so a later file hashed from its normal path does not inherit it.
        /// </summary>
        string sVssSourcePath = string.Empty;
        private HashGenerator oHashGenerator;
        /// <summary>
        /// These two are static, so every instance of this class reads and writes the same values.
        /// </summary>
        private static volatile bool bIsFinalBlock = false;
        private static int nBytesRead = 0;

        // Shell API functions
        [DllImport("shlwapi.dll", EntryPoint = "SHCreateStreamOnFileW", ExactSpelling = true, CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateStreamOnFile(string fileName, uint mode, ref System.Runtime.InteropServices.ComTypes.IStream stream);

        /// <summary>
        /// Set by vPause and vAbortFile and checked by the read loop before each block;
        /// bAbrotFileCalled tells the loop which of the two set it.
        /// </summary>
        private bool bOperationPaused;
        private bool bIsStreamableFile;
        private bool bAbrotFileCalled;

        /// <summary>
        /// Standard Win32 and COM values; the STGM ones form the mode argument of
        /// SHCreateStreamOnFile, where STGM_READ is zero, so deny-write alone still opens the file
        /// read-only.
        /// </summary>
        private const uint FILE_ATTRIBUTE_NORMAL = 128;
        private const uint STGM_DELETEONRELEASE = 0x04000000;
        private const uint STGM_SHARE_DENY_WRITE = 0x00000020;
        private const uint STGM_SHARE_DENY_NONE = 0x00000040;
        private const uint STGM_READ = 0x00000000;

        private Dictionary<FilesExtensionsTypes, FilesExtensions> _DicStreamingRulesExtensionsTypes;

        /// <summary>
        /// Hashes a file at its own path and returns the hash, or an empty string on failure or
        /// interruption. bAborted is true only when vPause stopped the loop. A missing, locked or
        /// inaccessible file raises a completion event with SelectedFileUnavailable. Any other
        /// failure raises a completion event with Failure.
        /// </summary>
        public string vProcessFile(FileSystemInfo fsiFile, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            bIsStreamableFile = false;
            sVssSourcePath = string.Empty;
            CoreStaticMembers.ologger.LogToFile("BEGIN Generating Hash for the file : " + fsiFile.FullName);
            fsiSourceFile = (FileInfo)fsiFile;
            bAbrotFileCalled = false;
            bool bNeedToGenerateThumbnail = false;
            // A null result means the extension has no rule, so the file stays non-streamable and
            // gets no thumbnail.
            FilesExtensions extensions = Dalvonia.DataXMlHandler.FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), _DicStreamingRulesExtensionsTypes);
            if (extensions != null)
            {
                // Example: if an extension's rule asks for thumbnails but
                // Settings.NeedGenerateThumb rejects this file's length, then
                // bNeedToGenerateThumbnail is false, and the check below also forces
                // bIsStreamableFile to false even when the rule marks the extension streamable.
                bNeedToGenerateThumbnail = (extensions.bGenerateThumbnail && Settings.NeedGenerateThumb(fsiSourceFile.Length));
                bIsStreamableFile = extensions.bIsStreamable;

                if (extensions.bGenerateThumbnail && !bNeedToGenerateThumbnail)
                    bIsStreamableFile = false;
            }

            // Only bIsStreamableFile keeps the outcome of the rule lookup; with this flag false,
            // the thumbnail branch after hashing is skipped and sSmallThumbnailHash keeps whatever
            // value it already had.
            bNeedToGenerateThumbnail = false;

            // A new generator per call, so no digest state carries over from the previous file.
            oHashGenerator = new Dalvonia.BackupManager.HashGenerator(new MD5CryptoServiceProvider());
            FileStream fsSource = null;
            string sRetrunValue = string.Empty;




            try
            {
                ReportedProgressEvent(fsiSourceFile.FullName, 0, 100);
                // Opening is in its own try so open failures can be reported and returned before
                // any hashing state is touched. FileNotFoundException must be caught before
                // IOException because it derives from it. UnauthorizedAccessException is not an
                // IOException and needs its own catch.
                fsSource = new FileStream(fsiSourceFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, nCopyBufferSize, FileOptions.SequentialScan);
            }
            catch (FileNotFoundException exNotFound)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing :::  exNotFound" + exNotFound.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
                if (fsSource != null) fsSource.Close();
                this.sHash = sRetrunValue;
                bAborted = false;
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.SelectedFileUnavailable, false);
                return string.Empty;
            }
            catch (UnauthorizedAccessException exAccessDeny)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing :: UnauthorizedAccessException  " + exAccessDeny.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
                if (fsSource != null) fsSource.Close();
                bAborted = false;
                this.sHash = sRetrunValue;
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.SelectedFileUnavailable, false);
                return string.Empty;
            }
            catch (IOException exIO)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing ::: IOException " + exIO.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
                if (fsSource != null) fsSource.Close();
                this.sHash = sRetrunValue;
                bAborted = false;
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.SelectedFileUnavailable, false);
                return string.Empty;
            }



            try
            {

                if (fsSource != null)
                {
                    long lTotalBytesRead = 0;
                    // The block buffer and the read counters are reset here because the counters
                    // are static and may hold values from an earlier file.
                    buffer = new byte[nCopyBufferSize];
                    nBytesRead = 0;
                    bIsFinalBlock = false;
                    while (true)
                    {
                        // Unless the CPU mode is TurboMode, this sleeps 50 ms per block. With a
                        // 4096-byte block, a 1,048,576-byte file takes 256 blocks, which adds at
                        // least 12.8 seconds.
                        ThMonitor();
                        // A pause leaves bOperationPaused set, so any later call returns here on
                        // its first block until vResume clears it. An abort clears the flag itself
                        // and reports bAborted false, so the caller treats it as a finished file
                        // and not as a paused one.
                        if (bOperationPaused)
                        {
                            if (!this.bAbrotFileCalled)
                                bAborted = true;
                            else
                            {
                                bAborted = false;
                                bOperationPaused = false;
                            }
                            fsSource.Close();
                            return string.Empty;
                        }
                        // A read of zero bytes marks the end of the file. An empty file therefore
                        // reaches the final call on its first read, and the progress division by
                        // its zero length is never evaluated.
                        nBytesRead = fsSource.Read(buffer, 0, buffer.Length);
                        if (nBytesRead <= 0)
                        {
                            bIsFinalBlock = true;
                        }
                        // The final call passes zero bytes with the final flag set, so the
                        // generator is told to finish on an empty block and not on the last data
                        // block.
                        oHashGenerator.vComputeSubHash(buffer, nBytesRead, bIsFinalBlock);
                        if (bIsFinalBlock)
                        {
                            break;
                        }
                        lTotalBytesRead = lTotalBytesRead + nBytesRead;
                        // Example: a 10,000-byte file read in 4096-byte blocks reports 40.96, then
                        // 81.92, then 100, before the zero-byte read ends the loop.
                        ReportedProgressEvent(fsiSourceFile.FullName, (System.Convert.ToDouble(lTotalBytesRead) / fsiSourceFile.Length) * 100, 100);
                    }

                }

                if (fsSource != null)
                {
                    fsSource.Close();
                }

                // The whole-file hash is taken before the thumbnail step, because that step reuses
                // the same generator and would replace the digest.
                sHash = oHashGenerator.ToString();
                if (bNeedToGenerateThumbnail)
                {
                    try
                    {
                        // The thumbnail name is the hash of the full source path plus ".Sgsthumb"
                        // in the backup cache folder. bGenerateMetaDataFile builds the same path,
                        // so the two formulas must stay identical.
                        string thumbnailPath = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, HashGenerator.sComputeHashForString(fsiSourceFile.FullName) + ".Sgsthumb");
                        BririRo.ThumbnailsGenerator oTmbG = new BririRo.ThumbnailsGenerator();
                        oTmbG.vGenerateThumbnail(fsiSourceFile.FullName, thumbnailPath, 90, 90, 40L, null);

                        FileStream _fs = new FileStream(thumbnailPath, FileMode.Open);
                        oHashGenerator.byteArrComputeHash(_fs);

                        sSmallThumbnailHash = oHashGenerator.ToString();

                        _fs.Close();
                    }
                    catch (Exception)
                    {
                        // A thumbnail failure only clears the thumbnail hash and is logged. The
                        // file hash stays valid and the method still reports Success.
                        sSmallThumbnailHash = string.Empty;
                        CoreStaticMembers.ologger.LogToFile("Exception while trying to  Geberate Hash or Thumbnail for the File : " + fsiFile.FullName);
                    }

                }
                // The completion event is raised inside the try, so the outer catches can raise a
                // second completion event with a failure code if the event handler itself throws.
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Success, false);
                bAborted = false;
            }
            catch (IOException exIO)
            {
                // Read errors during hashing clear sHash, so a later Hash read or metadata call
                // sees no hash.
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.SelectedFileUnavailable, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing " + exIO.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
                bAborted = false;
                this.sHash = string.Empty;

                return string.Empty;
            }
            catch (Exception ex)
            {
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Failure, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing " + ex.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
                bAborted = false;
                this.sHash = string.Empty;

                return string.Empty;
            }
            finally
            {
                // Runs on every exit from the second try, including the early return on pause or
                // abort, so the stream is closed on every path even if the earlier Close calls
                // were skipped.
                if (fsSource != null) fsSource.Close();
                fsSource = null;

                CoreStaticMembers.ologger.LogToFile("END Generating Hash for the file : " + fsiFile.FullName);
            }
            return sHash;
        }

        /// <summary>
        /// Same flow as the other overload, but it reads the snapshot copy at sVolumePath through a
        /// COM IStream, while sOriginalFilePath supplies the name for events, logs, progress and
        /// the extension lookup. It also records sVolumePath for the next metadata file. A
        /// not-found error here is reported as SelectedFileNotFoundInVolume.
        /// </summary>
        public string vProcessFile(string sOriginalFilePath, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            bIsStreamableFile = false;
            sVssSourcePath = sVolumePath;
            CoreStaticMembers.ologger.LogToFile("BEGIN Generating Hash for the file : " + sOriginalFilePath);
            fsiSourceFile = new FileInfo(sOriginalFilePath);
            bAbrotFileCalled = false;
            bool bNeedToGenerateThumbnail = false;
            FilesExtensions extensions = Dalvonia.DataXMlHandler.FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), _DicStreamingRulesExtensionsTypes);
            if (extensions != null)
            {
                bNeedToGenerateThumbnail = (extensions.bGenerateThumbnail && Settings.NeedGenerateThumb(fsiSourceFile.Length));
                bIsStreamableFile = extensions.bIsStreamable;

                // Same rule as in the other overload, with the operands reversed: a thumbnail-type
                // extension whose file is rejected by size is not streamed.
                if (!bNeedToGenerateThumbnail && extensions.bGenerateThumbnail)
                    bIsStreamableFile = false;
            }

            bNeedToGenerateThumbnail = false;


            oHashGenerator = new Dalvonia.BackupManager.HashGenerator(new MD5CryptoServiceProvider());
            Dalvonia.VSSManager.ComStreamWrapper sbsSource = null;
            System.Runtime.InteropServices.ComTypes.IStream i_stream = null;  //stream object for VSS file

            string sRetrunValue = string.Empty;




            try
            {
                ReportedProgressEvent(fsiSourceFile.FullName, 0, 100);
                // Opened with read access, letting other processes read the file but not write to
                // it while it is hashed. The COM stream is wrapped so the same Read-based loop as
                // the normal-path overload can consume it.
                SharedWin32.SHCreateStreamOnFile(sVolumePath, STGM_SHARE_DENY_WRITE, ref i_stream);

                sbsSource = new Dalvonia.VSSManager.ComStreamWrapper(i_stream);
            }
            catch (FileNotFoundException exNotFound)
            {
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.SelectedFileNotFoundInVolume, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exNotFound.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
                if (sbsSource != null) sbsSource.Close();
                this.sHash = sRetrunValue;
                bAborted = false;
                return string.Empty;
            }
            catch (UnauthorizedAccessException exAccessDeny)
            {
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.SelectedFileUnavailable, false);

                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exAccessDeny.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
                if (sbsSource != null) sbsSource.Close();
                bAborted = false;
                this.sHash = sRetrunValue;
                return string.Empty;
            }
            catch (IOException exIO)
            {
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.SelectedFileUnavailable, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exIO.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
                if (sbsSource != null) sbsSource.Close();
                this.sHash = sRetrunValue;
                bAborted = false;
                return string.Empty;
            }


            try
            {
                if (sbsSource != null)
                {
                    long lTotalBytesRead = 0;
                    buffer = new byte[nCopyBufferSize];
                    nBytesRead = 0;
                    bIsFinalBlock = false;
                    while (true)
                    {
                        ThMonitor();
                        if (bOperationPaused)
                        {
                            if (!this.bAbrotFileCalled)
                                bAborted = true;
                            else
                            {
                                bAborted = false;
                                bOperationPaused = false;
                            }
                            sbsSource.Close();
                            return string.Empty;
                        }
                        // Progress is still computed from the original file's length, so it
                        // reaches 100 only if the snapshot copy has the same size.
                        nBytesRead = sbsSource.Read(buffer, 0, buffer.Length);
                        if (nBytesRead <= 0)
                        {
                            bIsFinalBlock = true;
                        }
                        oHashGenerator.vComputeSubHash(buffer, nBytesRead, bIsFinalBlock);
                        if (bIsFinalBlock)
                        {
                            break;
                        }
                        lTotalBytesRead = lTotalBytesRead + nBytesRead;
                        ReportedProgressEvent(fsiSourceFile.FullName, (System.Convert.ToDouble(lTotalBytesRead) / fsiSourceFile.Length) * 100, 100);
                    }

                }



                if (sbsSource != null)
                {

                    sbsSource.Close();
                }


                // There is no thumbnail step in this overload, so the small thumbnail hash keeps
                // whatever value it already had.
                sHash = oHashGenerator.ToString();
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Success, false);
                bAborted = false;
            }
            catch (IOException exIO)
            {
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.SelectedFileUnavailable, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing " + exIO.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
                bAborted = false;
                this.sHash = string.Empty;
                return string.Empty;
            }
            catch (Exception ex)
            {
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Failure, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing " + ex.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
                bAborted = false;
                this.sHash = string.Empty;
                return string.Empty;
            }
            finally
            {
                if (sbsSource != null) sbsSource.Close();
                sbsSource = null;
                CoreStaticMembers.ologger.LogToFile("END Generating Hash for the file : " + sOriginalFilePath);
            }
            return sHash;

        }

        /// <summary>
        /// This plugin does not support compressed-file input; callers get NotSupportedException.
        /// </summary>
        public string vProcessFile(CompressorFileInfo file, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The cold-storage VSS path is not supported by this plugin either.
        /// </summary>
        public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Writes an OnlineApi/GSXml document describing the last hashed file, or its thumbnail
        /// when bIsThumbnail is set. It returns false without writing when sHash is empty or any
        /// step throws. The size elements all carry the source file's length.
        /// </summary>
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo info = null)
        {
            // Refresh reloads the cached length, attributes and times, so the metadata reflects
            // the file as it is now and not as it was when FileInfo was created.
            fsiSourceFile.Refresh();
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlNode nxmlNode = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                xmlDoc.AppendChild(nxmlNode);
                XmlElement xeRootElement = xmlDoc.CreateElement("OnlineApi");
                xmlDoc.AppendChild(xeRootElement);

                XmlElement xeMainElement = xmlDoc.CreateElement("GSXml");
                xeRootElement.AppendChild(xeMainElement);
                XmlElement xeSourceElement = xmlDoc.CreateElement("SourcePath");
                string thumbnailPath = System.IO.Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, HashGenerator.sComputeHashForString(fsiSourceFile.FullName) + ".Sgsthumb");
                // For the file record, the source is the metadata file name with its last
                // extension removed. For a thumbnail record, it is the cache path of the
                // thumbnail.
                xeSourceElement.InnerText = bIsThumbnail == false ? Path.GetFileNameWithoutExtension(sMetaDataFilePath) : thumbnailPath;

                xeMainElement.AppendChild(xeSourceElement);
                XmlElement xeAppDestinationElement = xmlDoc.CreateElement("DestinationPath");
                // Example: "C:\Docs\a.txt" becomes "C/Docs/a.txt", with sThumbnailExtension
                // appended only for thumbnail records.
                xeAppDestinationElement.InnerText = fsiSourceFile.FullName.Replace(@"\", "/").Replace(":", "") + (bIsThumbnail == true ? sThumbnailExtension : string.Empty);

                xeMainElement.AppendChild(xeAppDestinationElement);
                XmlElement xeIsSystemFile = xmlDoc.CreateElement("IsSystemFile");
                xeIsSystemFile.InnerText = "False";

                xeMainElement.AppendChild(xeIsSystemFile);

                XmlElement xeIsThumnail = xmlDoc.CreateElement("IsThumbnail");
                xeIsThumnail.InnerText = bIsThumbnail.ToString();

                xeMainElement.AppendChild(xeIsThumnail);

                FilesExtensions extensions = FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), _DicStreamingRulesExtensionsTypes);
                if (extensions != null && !bIsThumbnail)
                {
                    XmlElement xeIsThumnailGenerated = xmlDoc.CreateElement("GenerateThumb");
                    // These three elements are written only for file records whose extension has a
                    // rule. GenerateThumb is "True" only if the rule wants thumbnails, the size
                    // qualifies, and the rule includes this extension.
                    xeIsThumnailGenerated.InnerText = (extensions.bGenerateThumbnail && Settings.NeedGenerateThumb(fsiSourceFile.Length) ? (extensions.bIsExtensionIncluded(fsiSourceFile.Extension.ToLower()).ToString()) : "False");

                    xeMainElement.AppendChild(xeIsThumnailGenerated);

                    XmlElement xeSmallThumbHash = xmlDoc.CreateElement("SmallThumbHash");
                    xeSmallThumbHash.InnerText = (extensions.bGenerateThumbnail && Settings.NeedGenerateThumb(fsiSourceFile.Length) ? sSmallThumbnailHash : string.Empty);

                    xeMainElement.AppendChild(xeSmallThumbHash);

                    XmlElement xeLargeThumbHash = xmlDoc.CreateElement("LargeThumbHash");
                    xeLargeThumbHash.InnerText = (extensions.bGenerateThumbnail && Settings.NeedGenerateThumb(fsiSourceFile.Length) ? sLargeThumbnailHash : string.Empty);

                    xeMainElement.AppendChild(xeLargeThumbHash);
                }

                XmlElement xeUploadSize = xmlDoc.CreateElement("UploadSize");
                xeUploadSize.InnerText = fsiSourceFile.Length.ToString();

                xeMainElement.AppendChild(xeUploadSize);

                XmlElement xeUncompressedSize = xmlDoc.CreateElement("UncompressedSize");
                xeUncompressedSize.InnerText = fsiSourceFile.Length.ToString();

                xeMainElement.AppendChild(xeUncompressedSize);

                XmlElement xeCompressedSize = xmlDoc.CreateElement("CompressedSize");
                xeCompressedSize.InnerText = fsiSourceFile.Length.ToString();

                xeMainElement.AppendChild(xeCompressedSize);


                XmlElement xeFileCost = xmlDoc.CreateElement("FileCost");
                xeFileCost.InnerText = fsiSourceFile.Length.ToString();

                xeMainElement.AppendChild(xeFileCost);

                XmlElement xeFileHash = xmlDoc.CreateElement("FileHash");
                // Example: for an encrypted machine with a non-streamable file, or with streaming
                // disabled, a hash "abc" and hashed password P give "ABC_P". Otherwise the value
                // is just "ABC". Thumbnail records use the upper-cased small thumbnail hash.
                xeFileHash.InnerText = (!bIsThumbnail) ? (((bIsMachineEncrypted && (!bIsStreamableFile || Settings.GetInstance()._Configurations.EnableStream == false)) ? sHash.ToUpper() + "_" + sHashedEncryptionPassWord : sHash.ToUpper())) : sSmallThumbnailHash.ToUpper();

                xeMainElement.AppendChild(xeFileHash);

                XmlElement xeFileModificationDate = xmlDoc.CreateElement("FileModificationDate");
                // Written as a Windows file time: 100-nanosecond ticks since 1601 in UTC.
                xeFileModificationDate.InnerText = fsiSourceFile.LastWriteTimeUtc.ToFileTimeUtc().ToString();

                xeMainElement.AppendChild(xeFileModificationDate);


                XmlElement xeFileAttributes = xmlDoc.CreateElement("FileAttributes");
                xeFileAttributes.InnerText = Convert.ToInt32(fsiSourceFile.Attributes).ToString();

                xeMainElement.AppendChild(xeFileAttributes);

                XmlElement xeFileFlags = xmlDoc.CreateElement("Flags");

                FileFlags oFileFlags = new FileFlags();

                // The first-pass flags follow the streamable decision from vProcessFile:
                // streamable files are marked neither compressed nor encrypted.
                oFileFlags.IsEncrypted = bIsMachineEncrypted && !bIsStreamableFile;
                oFileFlags.IsCompressed = !bIsStreamableFile;
                oFileFlags.IsHybrid = Settings.GetInstance()._Configurations.EnbaleHybridBackup;
                oFileFlags.IsHasThumb = false;

                if (extensions != null)
                {
                    if (extensions.bGenerateThumbnail &&
                        Settings.NeedGenerateThumb(fsiSourceFile.Length) &&
                        !string.IsNullOrEmpty(sSmallThumbnailHash))
                        oFileFlags.IsHasThumb = true;
                }

                // When streaming is disabled in configuration, this overrides the first pass:
                // every file is marked compressed, has no thumbnail, and is encrypted exactly when
                // the machine is.
                if (Settings.GetInstance()._Configurations.EnableStream == false)
                {
                    oFileFlags.IsCompressed = true;
                    oFileFlags.IsHasThumb = false;
                    oFileFlags.IsEncrypted = bIsMachineEncrypted;

                }

                oFileFlags.IsHybrid = Settings.GetInstance()._Configurations.EnbaleHybridBackup;
                oFileFlags.IsColdStorage = bIsColdStorage;
                // The combined flag value is written as a number; its bit layout is defined by
                // FileFlags.
                xeFileFlags.InnerText = oFileFlags.Flags.ToString();


                CoreStaticMembers.ologger.LogToFile("Flags for the file :" + fsiSourceFile.FullName + " --- " + oFileFlags.Flags.ToString(), GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.INFO);

                xeMainElement.AppendChild(xeFileFlags);

                XmlElement xeCallbackPath = xmlDoc.CreateElement("CallbackPath");
                xeCallbackPath.InnerText = fsiSourceFile.FullName;

                xeMainElement.AppendChild(xeCallbackPath);
                XmlElement xeVssPath = xmlDoc.CreateElement("VssPath");
                // Uses the snapshot path once and clears it, so only the first metadata file after
                // a volume-path vProcessFile gets it. Later ones fall back to the real path.
                if (!string.IsNullOrEmpty(sVssSourcePath))
                {
                    xeVssPath.InnerText = sVssSourcePath;
                    sVssSourcePath = string.Empty;
                }
                else
                {
                    xeVssPath.InnerText = fsiSourceFile.FullName;
                }

                xeMainElement.AppendChild(xeVssPath);

                // Checked after the document is built, so a missing hash still returns false and
                // nothing is saved.
                if (!string.IsNullOrEmpty(sHash))
                {
                    #region Gsxml
                    // Thumbnail metadata is saved next to the requested path but named after the
                    // thumbnail file. For example, ".../x.gsxml" with thumbnail "H.Sgsthumb"
                    // becomes ".../H.Sgsthumb.gsxml".
                    if (bIsThumbnail)
                    {
                        string sDir = Path.GetDirectoryName(sMetaDataFilePath);
                        string sFileName = Path.GetFileName(thumbnailPath);
                        sMetaDataFilePath = Path.Combine(sDir, sFileName) + @".gsxml";
                    }
                    #endregion
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to calculate hash for file:" + fsiSourceFile.FullName, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.INFO);
                    return false;
                }
                Settings.SaveXml(xmlDoc, sMetaDataFilePath);
                return true;
            }
            catch (Exception ex)
            {
                // A metadata failure is also reported as a Failure completion for the source file,
                // even if its hashing had already reported Success.
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Failure, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Generating GSXMl for File: " + fsiSourceFile.FullName + ex.Message, GenieLog.LogActionStatus.FAILURE, GenieLog.LogActionType.ERROR);
                return false;
            }

        }

        /// <summary>
        /// Loads the block size and encryption values from Root/Settings. A missing node or a
        /// non-numeric block size throws, and the method then raises the plugin error event and
        /// returns false. Fields that were assigned before the failing node keep their new values.
        /// </summary>
        public bool bSetSettings(XmlDocument xdocSettings)
        {
            try
            {
                // Must be a usable buffer size; it becomes both the read block size and the
                // FileStream buffer size.
                nCopyBufferSize = System.Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CopyBufferSize").InnerText);
                bIsMachineEncrypted = (xdocSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText == "True" ? true : false);
                sFlatEncryptionPassWord = xdocSettings.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText;
                sHashedEncryptionPassWord = xdocSettings.SelectSingleNode("Root/Settings/HasedEncryptionPassWord").InnerText;
                return true;
            }
            catch (Exception ex)
            {
                BakupPluginErrorOcurredEvent(DalvoniaSharedLib.DalvoniaErrorCodes.FileSettingsNotFound, ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Stops the current read loop at its next block with bAborted true. The flag stays set
        /// until vResume, so later calls also stop at once.
        /// </summary>
        public void vPause()
        {
            bAbrotFileCalled = false;
            bOperationPaused = true;
        }
        /// <summary>
        /// Only clears the pause flag; an interrupted file is not continued and has to be processed
        /// again from the start.
        /// </summary>
        public void vResume()
        {
            bOperationPaused = false;
        }
        /// <summary>
        /// Called once per block by both read loops to slow them down outside TurboMode.
        /// </summary>
        public void ThMonitor()
        {
            if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.TurboMode)
                return;
            else
                Thread.Sleep(50);
        }
        /// <summary>
        /// Acts only when the path names the file now being processed, compared case-insensitively.
        /// Other paths are ignored, so an abort sent for a different file has no effect.
        /// </summary>
        public void vAbortFile(string sFilePath)
        {
            if (fsiSourceFile != null && fsiSourceFile.FullName.ToLower() == sFilePath.ToLower())
            {
                bAbrotFileCalled = true;
                bOperationPaused = true;
            }
        }

        #region EventHandling
        /// <summary>
        /// Progress is reported as a value out of 100 for the source file's full name.
        /// </summary>
        public event ReportSpeed ReportedSpeedEvent;
        public event ReportProgress ReportedProgressEvent;
        public event FileProcessingCompleted FileProcessingCompletedEvent;
        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;
        #endregion
    }
}

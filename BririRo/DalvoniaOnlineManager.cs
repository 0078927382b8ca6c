/*
 * Reads .gsxml upload descriptors into OnlineFile records and queues them, and holds the helpers
 * around that queue: zip packing, Base64 text coding, plugin loading, state persistence and error
 * reporting. vLoadGSXMLFilesForTDB takes one descriptor path and vLoadFilesFromBackupCacheFolder
 * scans a folder of them. Both key lstActionFiles by FileSource and add new entries to
 * lstFilesToBeUploaded; the folder scan can instead send a known non-upload entry to
 * lstFilesToBeCheckedForDeDuplication. nSerializeActionFileList writes lstActionFiles and
 * DicRemoteSyncRequests to the state folder. Failures across the methods go to vSendErrorMessage,
 * which reports the error and then either pauses work and arms a resume timer or aborts the online
 * object.
 */
using GenieLog;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

using System.Timers;

using System.IO;
using System.Xml;
using System.Globalization;
using System.Threading;

using System.Runtime.Serialization.Formatters.Binary;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;

// ZIP LIBRARY
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

using Timeline.Online;

using DalvoniaSharedLib;

namespace BririRo
{
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        /// <summary>
        /// Turns one descriptor into a Pending Upload OnlineFile and queues it, unless an entry
        /// with the same FileSource already exists. Any read or parse failure is logged and nothing
        /// is queued. In that case the descriptor path stays in lstUploadTempDirPaths, because it
        /// is removed from that list only after a successful queue.
        /// </summary>
        void vLoadGSXMLFilesForTDB(string sGsXMLFilePath)
        {
            OnlineFile ofFileDetails;
            XmlDocument docGSXml;

            string sGSXMLFile = string.Empty;

            // A null or empty path returns at once, before any lock is taken and without touching
            // lstUploadTempDirPaths.
            if (string.IsNullOrEmpty(sGsXMLFilePath))
            {
                return;
            }

            // A descriptor that no longer exists on disk is dropped from lstUploadTempDirPaths
            // under that list's lock, and the method returns without reading it.
            if (!File.Exists(sGsXMLFilePath))
            {
                lock (lstUploadTempDirPaths)
                {
                    lstUploadTempDirPaths.Remove(sGsXMLFilePath);
                }
                return;
            }

            // TDBzScanningLock lets only one descriptor load through this method at a time. The
            // collections touched inside still take their own locks, because other methods use
            // them.
            lock (TDBzScanningLock)
            {

                try
                {
                    ofFileDetails = new OnlineFile();
                    sGSXMLFile = sGsXMLFilePath;
                    // FileName is the descriptor path with everything from the first ".gsxml"
                    // onward cut off. For example "C:\Tmp\A.TXT.gsxml" gives
                    // "C:\Tmp\A.TXT". If the path has no ".gsxml", IndexOf returns -1, Remove
                    // throws, and the catch below logs the error.
                    ofFileDetails.FileName = sGSXMLFile.Remove(sGSXMLFile.ToLower().IndexOf(".gsxml"));
                    docGSXml = new XmlDocument();
                    // XmlDocument.Load throws on a missing or malformed file. The outer catch then
                    // logs the path and the file is skipped.
                    docGSXml.Load(sGSXMLFile);
                    // SourcePath is required, because a missing node makes InnerText throw on
                    // null. Its trimmed text is used unchanged as FileSource, which is the
                    // dictionary key below.
                    ofFileDetails.FileSource = docGSXml.SelectSingleNode("OnlineApi/GSXml/SourcePath").InnerText.Trim();

                    XmlNode xnDestinationPath = docGSXml.SelectSingleNode("OnlineApi/GSXml/DestinationPath");
                    // Every colon is stripped, so "C:\Docs\a.txt" becomes "C\Docs\a.txt".
                    // DestinationPath is required in the same way as SourcePath.
                    string sDestinationPath = xnDestinationPath.InnerText.Trim().Replace(":", string.Empty);
                    // A MaxNameLength of 0 turns the length limit off. With a limit of 10, a
                    // 40-character destination is replaced by LongPathFolder plus a new GUID and
                    // the original extension, so "x\long name.pdf" becomes
                    // "<LongPathFolder>\<guid>.pdf".
                    if (oSettings.MaxNameLength != 0 && sDestinationPath.Length > oSettings.MaxNameLength)
                    {
                        ofFileDetails.FileDestination = oSettings.LongPathFolder + "\\" + Guid.NewGuid().ToString() + Path.GetExtension(sDestinationPath);
                    }
                    else
                    {
                        ofFileDetails.FileDestination = sDestinationPath;
                    }

                    XmlNode xnUploadSizeNode = docGSXml.SelectSingleNode("OnlineApi/GSXml/UploadSize");
                    // Without an UploadSize node, the size is the on-disk length of FileName, the
                    // file next to the descriptor. If that file is missing, FileInfo.Length throws
                    // and the descriptor is skipped.
                    ofFileDetails.FileSize = (xnUploadSizeNode == null) ? new FileInfo(ofFileDetails.FileName).Length : Convert.ToInt64(xnUploadSizeNode.InnerText.Trim().ToLower());

                    XmlNode xnUnCompressedSizeNode = docGSXml.SelectSingleNode("OnlineApi/GSXml/UncompressedSize");
                    // Optional numeric nodes default to 0 when absent. Text that is present but
                    // not an integer throws a FormatException and skips the whole descriptor.
                    ofFileDetails.FileUnCompressedSize = (xnUnCompressedSizeNode == null) ? 0 : Convert.ToInt64(xnUnCompressedSizeNode.InnerText.Trim().ToLower());

                    XmlNode xnCompressedSizeNode = docGSXml.SelectSingleNode("OnlineApi/GSXml/CompressedSize");
                    ofFileDetails.FileCompressedSize = (xnCompressedSizeNode == null) ? 0 : Convert.ToInt64(xnCompressedSizeNode.InnerText.Trim().ToLower());

                    XmlNode xnFileCost = docGSXml.SelectSingleNode("OnlineApi/GSXml/FileCost");
                    ofFileDetails.FileCost = (xnFileCost == null) ? 0 : Convert.ToInt64(xnFileCost.InnerText.Trim().ToLower());

                    XmlNode xnFileDisableMerge = docGSXml.SelectSingleNode("OnlineApi/GSXml/DisableMerge");
                    // True only when the node exists and its text parses as a boolean. Text such
                    // as "yes" makes Convert.ToBoolean throw, and the descriptor is skipped.
                    ofFileDetails.DisableMerge = ((xnFileDisableMerge != null) && Convert.ToBoolean(xnFileDisableMerge.InnerText.Trim().ToLower()));

                    XmlNode xnSystemFile = docGSXml.SelectSingleNode("OnlineApi/GSXml/IsSystemFile");
                    ofFileDetails.IsSystemFile = ((xnSystemFile != null) && Convert.ToBoolean(xnSystemFile.InnerText.Trim().ToLower()));

                    XmlNode xnFileIsDalvoniaDataArchive = docGSXml.SelectSingleNode("OnlineApi/GSXml/IsDalvoniaDataArchive");
                    ofFileDetails.IsDalvoniaDataArchive = ((xnFileIsDalvoniaDataArchive != null) && Convert.ToBoolean(xnFileIsDalvoniaDataArchive.InnerText.Trim().ToLower()));

                    // MachineKey has its own try, so a bad MachineKey node leaves an empty key
                    // instead of dropping the whole descriptor as other parse errors do.
                    try
                    {
                        XmlNode xnUserMachine = docGSXml.SelectSingleNode("OnlineApi/GSXml/MachineKey");
                        ofFileDetails.MachineKey = (xnUserMachine != null) ? xnUserMachine.InnerText.Trim().ToLower() : string.Empty;
                    }
                    catch (Exception) {
                        ofFileDetails.MachineKey = String.Empty;
                    }

                    XmlNode xnFileCallBackPath = docGSXml.SelectSingleNode("OnlineApi/GSXml/CallbackPath");
                    ofFileDetails.CallBackPath = (xnFileCallBackPath == null) ? string.Empty : xnFileCallBackPath.InnerText.Trim();

                    XmlNode xnFileHash = docGSXml.SelectSingleNode("OnlineApi/GSXml/FileHash");
                    ofFileDetails.FileHash = xnFileHash == null ? string.Empty : xnFileHash.InnerText.Trim();

                    XmlNode xnFileFlags = docGSXml.SelectSingleNode("OnlineApi/GSXml/Flags");
                    // Flags is parsed as a signed 32-bit integer and cast to uint, so "-1" becomes
                    // 0xFFFFFFFF. An absent node gives 0.
                    ofFileDetails.FileFlags = (uint)(xnFileFlags == null ? 0 : Convert.ToInt32(xnFileFlags.InnerText.Trim()));

                    // The ColdStorage bit requested by the descriptor goes through
                    // Dalvonia.Settings.ValidateColdStorageitem, and that result alone decides the
                    // bit.
                    bool bAllowColdStorage = (ofFileDetails.FileFlags & (uint)FileFlags.FlagsNumbers.ColdStorage) == (uint)FileFlags.FlagsNumbers.ColdStorage;
                    bAllowColdStorage = Dalvonia.Settings.ValidateColdStorageitem(bAllowColdStorage);
                    // If validation returns true the bit is set, even when the descriptor lacked
                    // it. If it returns false the bit is cleared. All other flag bits are kept as
                    // read.
                    ofFileDetails.FileFlags = (uint)(bAllowColdStorage ? ofFileDetails.FileFlags | (uint)FileFlags.FlagsNumbers.ColdStorage : ofFileDetails.FileFlags & (~((ulong)FileFlags.FlagsNumbers.ColdStorage)));


                    // Each queued record starts at offset 0 with status Pending and action Upload,
                    // whatever the descriptor says.
                    ofFileDetails.FileOffset = 0;
                    ofFileDetails.FileStatus = OnlineFileStatus.Pending;
                    ofFileDetails.OnlineAction = OnlineAction.Upload;

                    XmlNodeList xnFileSqls = docGSXml.SelectNodes("OnlineApi/GSXml/GSSql");
                    if (xnFileSqls != null)
                    {
                        foreach (XmlNode xnFileSql in xnFileSqls)
                        {
                            // Each GSSql text is appended followed by sUploadQueriesSeperator. Two
                            // nodes "A" and "B" give "A" + sep + "B" + sep, starting from whatever
                            // SQLQuery holds; a null start concatenates as empty.
                            ofFileDetails.SQLQuery = ofFileDetails.SQLQuery + xnFileSql.InnerText.Trim() + sUploadQueriesSeperator;
                        }
                    }
                    // The key is FileSource. The check and the Add run under one lock, so no
                    // other thread can add the same key between them.
                    lock (lstActionFiles)
                    if (!lstActionFiles.ContainsKey(ofFileDetails.FileSource))
                    {
                        lock (lstActionFiles)
                        {
                            // This lock is re-entered on the same thread, because the outer lock
                            // on lstActionFiles is already held here.
                            lstActionFiles.Add(ofFileDetails.FileSource, ofFileDetails);
                        }
                        lock (lstFilesToBeUploaded)
                        {
                            // lstFilesToBeUploaded is updated only for new keys. A descriptor
                            // whose FileSource is already known adds nothing and is not counted.
                            lstFilesToBeUploaded.Add(ofFileDetails);
                        }

                        ologger.LogToFile("Adding to the Upload List  :::  " + ofFileDetails.FileName,
                                            LogActionStatus.ActionStart,
                                            LogActionType.FileAndFolderOPeration
                                          );

                        // The descriptor path leaves lstUploadTempDirPaths only after its record
                        // has been queued.
                        lock (lstUploadTempDirPaths)
                        {
                            lstUploadTempDirPaths.Remove(sGSXMLFile);
                        }
                        // Counts only descriptors that were newly added to the upload list.
                        nOriginalUploadedCount++;
                    }

                }
                catch (Exception ex)
                {
                    // Any failure ends here after logging, with no rethrow, so nothing partial is
                    // queued. The Add calls are the last steps that can fail before the queue.
                    ologger.LogToFile("Error on reading GSXML for the file :::  " + sGSXMLFile +
                                      "Exception Message " + ex.Message,
                                      LogActionStatus.ActionStart,
                                      LogActionType.Error
                                     );
                }
            }
        }

        /// <summary>
        /// Scans one folder for *.gsxml descriptors and builds an OnlineFile from each, much like
        /// vLoadGSXMLFilesForTDB. It also reads thumbnail, EXIF, attribute, date and other fields.
        /// Paths are resolved against the folder, and it stops after the upload list reaches 2000
        /// entries. A descriptor that fails to parse is logged and skipped while the scan goes on.
        /// A failure outside the per-file handling is reported through vSendErrorMessage.
        /// </summary>
        void vLoadFilesFromBackupCacheFolder(string sBackUpCachDirectory)
        {
            // An empty folder argument is logged at Debug level and returns before
            // GSXMLzScanningLock is taken.
            if (string.IsNullOrEmpty(sBackUpCachDirectory))
            {
                ologger.LogToFile(" vLoadFilesFromBackupCacheFolder Function ::: sBackUpCachDirectory is empty or null",
                                                LogActionStatus.ActionStart,
                                                LogActionType.Debug
                                                );
                return ;
            }

            OnlineFile ofFileDetails;
            XmlDocument docGSXml;

            string sGSXMLFile = string.Empty;
            string[] sGsXMLFiles;

            // GSXMLzScanningLock keeps a second folder scan from running at the same time. It is a
            // different lock object from the one the single-descriptor loader uses.
            lock (GSXMLzScanningLock)
            {
                try
                {
                    try
                    {
                        // If the folder cannot be listed, the error is logged and the method
                        // returns. The lock statement releases GSXMLzScanningLock on that return.
                        sGsXMLFiles = Directory.GetFiles(sBackUpCachDirectory, "*.gsxml");
                    }
                    catch (Exception Ex)
                    {
                        ologger.LogToFile("Error While Scanning GSXMlz from the Temp Directory :::::::: " + sBackUpCachDirectory + 
                                              "Ex.Message ::: " + Ex.Message,
                                              LogActionStatus.ActionStart,
                                              LogActionType.Error
                                         );
                        return;
                    }

                    if (sGsXMLFiles != null && sGsXMLFiles.Length > 0)
                    {
                        foreach (string sGsXMLFilePath in sGsXMLFiles)
                        {
                            // Blocks before each descriptor while ResumeSignal is unsignalled, so
                            // a pause can stop the scan between files while GSXMLzScanningLock is
                            // held.
                            ResumeSignal.WaitOne();

                            try
                            {
                                ofFileDetails = new OnlineFile();
                                sGSXMLFile = sGsXMLFilePath;
                                // LastIndexOf cuts at the final ".gsxml". For example,
                                // "D:\Cache\a.gsxml.jpg.gsxml" gives "D:\Cache\a.gsxml.jpg".
                                ofFileDetails.FileName = sGSXMLFile.Remove(sGSXMLFile.ToLower().LastIndexOf(".gsxml"));
                                docGSXml = new XmlDocument();
                                docGSXml.Load(sGSXMLFile);
                                // SourcePath is resolved against the cache folder: "abc.dat" under
                                // "C:\Cache" gives "C:\Cache\abc.dat". If SourcePath is rooted,
                                // Path.Combine returns it unchanged.
                                ofFileDetails.FileSource = Path.Combine(sBackUpCachDirectory, docGSXml.SelectSingleNode("OnlineApi/GSXml/SourcePath").InnerText.Trim());

                                XmlNode xnDestinationPath = docGSXml.SelectSingleNode("OnlineApi/GSXml/DestinationPath");
                                string sDestinationPath = xnDestinationPath.InnerText.Trim().Replace(":", string.Empty);
                                if (oSettings.MaxNameLength != 0 && sDestinationPath.Length > oSettings.MaxNameLength)
                                {
                                    ofFileDetails.FileDestination = oSettings.LongPathFolder + "\\" + Guid.NewGuid().ToString() + Path.GetExtension(sDestinationPath);
                                }
                                else
                                {
                                    ofFileDetails.FileDestination = sDestinationPath;
                                }

                                XmlNode xnFileSizeNode = docGSXml.SelectSingleNode("OnlineApi/GSXml/UploadSize");
                                // The fallback reads the length of FileName, the path with the
                                // descriptor suffix cut off, not of the combined FileSource.
                                ofFileDetails.FileSize = (xnFileSizeNode == null) ? new FileInfo(ofFileDetails.FileName).Length : Convert.ToInt64(xnFileSizeNode.InnerText.Trim().ToLower());

                                XmlNode xnUnCompressedSizeNode = docGSXml.SelectSingleNode("OnlineApi/GSXml/UncompressedSize");
                                ofFileDetails.FileUnCompressedSize = (xnUnCompressedSizeNode == null) ? 0 : Convert.ToInt64(xnUnCompressedSizeNode.InnerText.Trim().ToLower());

                                XmlNode xnCompressedSizeNode = docGSXml.SelectSingleNode("OnlineApi/GSXml/CompressedSize");
                                // Unlike vLoadGSXMLFilesForTDB, a missing CompressedSize here
                                // falls back to the on-disk length of FileName instead of 0.
                                ofFileDetails.FileCompressedSize = (xnCompressedSizeNode == null) ? new FileInfo(ofFileDetails.FileName).Length : Convert.ToInt64(xnCompressedSizeNode.InnerText.Trim().ToLower());

                                XmlNode xnFileCost = docGSXml.SelectSingleNode("OnlineApi/GSXml/FileCost");
                                ofFileDetails.FileCost = (xnFileCost == null) ? 0 : Convert.ToInt64(xnFileCost.InnerText.Trim().ToLower());

                                XmlNode xnFileDisableMerge = docGSXml.SelectSingleNode("OnlineApi/GSXml/DisableMerge");
                                ofFileDetails.DisableMerge = ((xnFileDisableMerge != null) && Convert.ToBoolean(xnFileDisableMerge.InnerText.Trim().ToLower()));

                                XmlNode xnFileIsSystemFile = docGSXml.SelectSingleNode("OnlineApi/GSXml/IsSystemFile");
                                ofFileDetails.IsSystemFile = ((xnFileIsSystemFile != null) && Convert.ToBoolean(xnFileIsSystemFile.InnerText.Trim().ToLower()));

                                XmlNode xnFileCallBackPath = docGSXml.SelectSingleNode("OnlineApi/GSXml/CallbackPath");
                                ofFileDetails.CallBackPath = (xnFileCallBackPath == null) ? string.Empty : xnFileCallBackPath.InnerText.Trim();

                                XmlNode xnFileHash = docGSXml.SelectSingleNode("OnlineApi/GSXml/FileHash");
                                ofFileDetails.FileHash = xnFileHash == null ? string.Empty : xnFileHash.InnerText.Trim();

                                XmlNode xnFileAttributes = docGSXml.SelectSingleNode("OnlineApi/GSXml/FileAttributes");
                                // FileAttributes is read only by this folder scan. It is parsed as
                                // a signed integer and cast to uint, and an absent node gives 0.
                                ofFileDetails.FilesAttributes = (uint)(xnFileAttributes == null ? 0 : Convert.ToInt32(xnFileAttributes.InnerText.Trim()));

                                XmlNode xnFileFlags = docGSXml.SelectSingleNode("OnlineApi/GSXml/Flags");
                                ofFileDetails.FileFlags = (uint)(xnFileFlags == null ? 0 : Convert.ToInt32(xnFileFlags.InnerText.Trim()));

                                ofFileDetails.FileOffset = 0;
                                ofFileDetails.FileStatus = OnlineFileStatus.Pending;
                                ofFileDetails.OnlineAction = OnlineAction.Upload;

                                XmlNode xnFileModificationDate = docGSXml.SelectSingleNode("OnlineApi/GSXml/FileModificationDate");
                                // The modification date is taken as a raw 64-bit number, with 0
                                // when the node is absent. No conversion to a date is done here.
                                ofFileDetails.FileModifcationDate = (xnFileModificationDate == null) ? 0 : Convert.ToInt64(xnFileModificationDate.InnerText.Trim().ToLower());

                                XmlNodeList xnFileSqls = docGSXml.SelectNodes("OnlineApi/GSXml/GSSql");
                                if (xnFileSqls != null)
                                {
                                    foreach (XmlNode xnFileSql in xnFileSqls)
                                    {
                                        ofFileDetails.SQLQuery = ofFileDetails.SQLQuery + xnFileSql.InnerText.Trim() + sUploadQueriesSeperator;
                                    }
                                }

                                XmlNode xnIsThumbnailNode = docGSXml.SelectSingleNode("OnlineApi/GSXml/IsThumbnail");
                                ofFileDetails.IsThumbnailFile = xnIsThumbnailNode == null ? false : Convert.ToBoolean(xnIsThumbnailNode.InnerText.Trim());

                                XmlNode xnSmallThumbHashNode = docGSXml.SelectSingleNode("OnlineApi/GSXml/SmallThumbHash");
                                ofFileDetails.SmallThumbHash = xnSmallThumbHashNode == null ? string.Empty : xnSmallThumbHashNode.InnerText.Trim();

                                XmlNode xnLargeThumbNode = docGSXml.SelectSingleNode("OnlineApi/GSXml/LargeThumbHash");
                                ofFileDetails.LargeThumbHash = xnLargeThumbNode == null ? string.Empty : xnLargeThumbNode.InnerText.Trim();

                                XmlNode xnExifNode = docGSXml.SelectSingleNode("OnlineApi/GSXml/ExifData");
                                // OuterXml keeps the ExifData element itself together with its
                                // children and attributes, not just its text.
                                ofFileDetails.ExifInfostringsAsXML = xnExifNode == null ? string.Empty : xnExifNode.OuterXml.Trim();

                                XmlNode xnCSEGUIDNode = docGSXml.SelectSingleNode("OnlineApi/GSXml/CSEGUID");
                                ofFileDetails.CSEGGUID = xnCSEGUIDNode == null ? string.Empty : xnCSEGUIDNode.InnerText.Trim();

                                XmlNode xnCSEPASSNode = docGSXml.SelectSingleNode("OnlineApi/GSXml/CSEPWD");
                                ofFileDetails.CSEEncPWD = xnCSEPASSNode == null ? string.Empty : xnCSEPASSNode.InnerText.Trim();

                                XmlNode xnFileIsDalvoniaDataArchive = docGSXml.SelectSingleNode("OnlineApi/GSXml/IsDalvoniaDataArchive");
                                ofFileDetails.IsDalvoniaDataArchive = ((xnFileIsDalvoniaDataArchive != null) && Convert.ToBoolean(xnFileIsDalvoniaDataArchive.InnerText.Trim().ToLower()));

                                // As in the single-descriptor loader, a bad MachineKey node leaves
                                // an empty key instead of skipping the file.
                                try
                                {
                                    XmlNode xnUserMachine = docGSXml.SelectSingleNode("OnlineApi/GSXml/MachineKey");
                                    ofFileDetails.MachineKey = (xnUserMachine != null) ? xnUserMachine.InnerText.Trim().ToLower() : string.Empty;
                                }
                                catch (Exception) {
                                    ofFileDetails.MachineKey = String.Empty; 
                                }

                                XmlNode xnVSSPath = docGSXml.SelectSingleNode("OnlineApi/GSXml/VssPath");
                                ofFileDetails.VSSPath = xnVSSPath == null ? string.Empty : xnVSSPath.InnerText.Trim();

                                // The lock covers the whole if/else. The existence check, the
                                // TryGetValue and any replacement all run while lstActionFiles is
                                // held.
                                lock (lstActionFiles)
                                if (!lstActionFiles.ContainsKey(ofFileDetails.FileSource))
                                {
                                    lock (lstActionFiles)
                                    {
                                        lstActionFiles.Add(ofFileDetails.FileSource, ofFileDetails);
                                    }
                                    lock (lstFilesToBeUploaded)
                                    {
                                        lstFilesToBeUploaded.Add(ofFileDetails);
                                    }
                                }
                                else
                                {
                                    // A FileSource that is already known is handled by the
                                    // existing entry's action.
                                    OnlineFile exisitingfile = null;

                                    if (lstActionFiles.TryGetValue(ofFileDetails.FileSource, out exisitingfile))
                                    {
                                        // An existing Upload entry is left as is, and the new
                                        // descriptor is dropped. Any other action is replaced by
                                        // the freshly read Upload record.
                                        if (exisitingfile.OnlineAction != OnlineAction.Upload)
                                        {
                                            lock (lstActionFiles)
                                            {
                                                lstActionFiles[ofFileDetails.FileSource] = ofFileDetails;
                                            }
                                            lock (lstFilesToBeCheckedForDeDuplication)
                                            {
                                                // A replaced entry goes to
                                                // lstFilesToBeCheckedForDeDuplication, not to
                                                // lstFilesToBeUploaded, so this count does not grow
                                                // the upload list.
                                                lstFilesToBeCheckedForDeDuplication.Add(ofFileDetails);
                                            }
                                        }
                                    }
                                }

                            }
                            catch (Exception Ex)
                            {
                                ologger.LogToFile("Error on reading GSXML for the file :::  " + sGSXMLFile +
                                                  "Exception Message " + Ex.Message,
                                                  LogActionStatus.ActionStart,
                                                  LogActionType.Error
                                                 );
                                // A descriptor that fails to parse is logged and skipped, and the
                                // scan moves to the next file.
                                continue;
                            }

                            // Stops loading once the upload list holds 2000 entries or more.
                            if (lstFilesToBeUploaded != null && lstFilesToBeUploaded.Count >= 2000)
                            {
                                // The break leaves the later .gsxml files in the folder unread in
                                // this call.
                                break;
                            }
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    //Resetting to a normal thread no need to log of it , as this will flush one time only.
                }
                catch (Exception Ex)
                {
                    // Errors outside the per-file handling are logged and reported as
                    // OnlineInternalError. vSendErrorMessage turns that code into
                    // TestConnectionInternalError unless the current action is Download.
                    ologger.LogToFile("Error on  Reading Upload Files Action XMl GSXMLz  ex message  " + Ex.Message,
                                            LogActionStatus.ActionStart,
                                            LogActionType.Error
                                    );
                    vSendErrorMessage(DalvoniaErrorCodes.OnlineInternalError, Ex.StackTrace);
                }
            }
        }
        
        /// <summary>
        /// Reverses sEncodeTo64: Base64 text to bytes, read as UTF-16 little-endian. Input that is
        /// not valid Base64 makes FromBase64String throw a FormatException, and nothing here
        /// catches it.
        /// </summary>
        string sDecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes
                = System.Convert.FromBase64String(encodedData);
            string returnValue =
               System.Text.Encoding.Unicode.GetString(encodedDataAsBytes);
            return returnValue;
        }

        /// <summary>
        /// Encodes the string's UTF-16 little-endian bytes as Base64. For example, "A" is the bytes
        /// 41 00, which gives "QQA=".
        /// </summary>
        private string sEncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes
                  = System.Text.Encoding.Unicode.GetBytes(toEncode);
            string returnValue
                  = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        /// <summary>
        /// Packs every FileSource in the dictionary into one new zip named by a fresh GUID inside
        /// sZipFilePath. Each entry is named by the file's CallBackPath. Returns a FileInfo for the
        /// zip, or null after reporting any error; the finally block finishes and closes the stream
        /// in both cases.
        /// </summary>
        private FileInfo vCompressFiles(Dictionary<string, OnlineFile> DicFilesToBeCompressed, string sZipFilePath, int nBufferSize, string sUploadDesGUID)
        {
            ZipOutputStream zipOuputStream = null;
            ZipEntry zipEntry = null;

            FileStream fileReader = null;

            FileInfo fiCreatedFile = null;

            string sZipFileName = Guid.NewGuid().ToString();
            OnlineFile ofCurrentFileDetails;

            try
            {
                // The target folder is created on demand, with any missing parent folders.
                if (!Directory.Exists(sZipFilePath))
                {
                    Directory.CreateDirectory(sZipFilePath);
                }

                // FileMode.Create opens a new file, or truncates one that exists. The GUID name
                // keeps each call from clashing with an earlier zip.
                zipOuputStream = new ZipOutputStream(new FileStream(sZipFilePath + @"\" + sZipFileName + ".zip", FileMode.Create, FileAccess.Write));
                // Level 0 asks the deflater for no compression, so each entry is written at about
                // its original size.
                zipOuputStream.SetLevel(0);

                // Keys are used only for lookup. The source path comes from each record's
                // FileSource, not from the key.
                foreach (string sKey in DicFilesToBeCompressed.Keys)
                {
                    ofCurrentFileDetails = DicFilesToBeCompressed[sKey];

                    string sFilePath = ofCurrentFileDetails.FileSource;
                    string sCompressedDestination = ofCurrentFileDetails.CallBackPath;

                    // The file is opened read-only and shared for reading. The using block closes
                    // it after its entry is written, before the next file is opened.
                    using (fileReader = new FileStream(sFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, nBufferSize, System.IO.FileOptions.SequentialScan))
                    {
                        // The entry name is CallBackPath with colons removed, so "C:\Photos\a.jpg"
                        // is stored as "C\Photos\a.jpg". A null CallBackPath throws and the whole
                        // zip fails.
                        zipEntry = new ZipEntry(sCompressedDestination.Replace(":", ""));
                        // Every entry gets the time of packing, not the source file's time.
                        zipEntry.DateTime = System.DateTime.Now;
                        zipOuputStream.PutNextEntry(zipEntry);
                        // Copies in chunks of nBufferSize bytes until Read returns 0. With a
                        // 4096-byte buffer, a 10000-byte file takes reads of 4096, 4096 and 1808,
                        // then a final 0.
                        byte[] nChunkBuffer = new byte[nBufferSize];
                        int nBytesRead = 0;
                        while (true)
                        {
                            if (zipOuputStream != null)
                            {
                                nBytesRead = fileReader.Read(nChunkBuffer, 0, nChunkBuffer.Length);
                                if (nBytesRead > 0)
                                {
                                    zipOuputStream.Write(nChunkBuffer, 0, nBytesRead);
                                }
                                else { break; }
                            }
                            else { break; }
                        }
                    }
                }
                // The FileInfo is made before the finally block finishes and closes the zip
                // stream.
                fiCreatedFile = new FileInfo(sZipFilePath + @"\" + sZipFileName + ".zip");
            }
            catch (IOException IOEx)
            {
                // An unreadable source file or a full disk makes the method return null. The error
                // goes to vSendErrorMessage as OnlineInternalError.
                fiCreatedFile = null;
                vSendErrorMessage(DalvoniaErrorCodes.OnlineInternalError, IOEx.StackTrace);
            }
            catch (Exception Ex)
            {
                fiCreatedFile = null;
                vSendErrorMessage(DalvoniaErrorCodes.OnlineInternalError, Ex.StackTrace);
            }
            finally
            {
                // Finish writes the zip's central directory. The zip is finished and closed even
                // after an error, so a partial zip can remain on disk while null is returned.
                if (zipOuputStream != null)
                {
                    zipOuputStream.Finish();
                    zipOuputStream.Close();
                }
            }
            return fiCreatedFile;
        }

        /// <summary>
        /// Reads the action GUID and the logging settings from an action XML file. Any failure
        /// returns an empty string and a default LogSettings, discarding a GUID or settings that
        /// had already been read.
        /// </summary>
        public string sGetActionGUID(string sActioinsXMLFilesPath, out LogSettings ologSettings)
        {
            ologSettings = new LogSettings();
            string GUID = string.Empty;

            try
            {
                XmlDocument docActioinsXMLFiles = new XmlDocument();
                docActioinsXMLFiles.Load(sActioinsXMLFilesPath);

                // The GUID node and the LogEnabled node are required. A missing node throws on
                // InnerText and ends in the catch.
                GUID = docActioinsXMLFiles.SelectSingleNode("OnlineApi/GUID").InnerText.Trim();
                XmlNode xnLoggingEnable = docActioinsXMLFiles.SelectSingleNode("OnlineApi/Action/Global/LogEnabled");
                // LogEnabled must parse as a boolean, or the whole call fails.
                ologSettings.LoggingEnabled = Convert.ToBoolean(xnLoggingEnable.InnerText.Trim().ToLower());
                if (ologSettings.LoggingEnabled)
                {
                    // LogLevel is an integer cast straight to LogActionType. It is read only when
                    // logging is enabled.
                    ologSettings.MinLogLevel = (LogActionType)(Convert.ToInt32(docActioinsXMLFiles.SelectSingleNode("OnlineApi/Action/Global/LogLevel").InnerText.Trim()));
                    // The log file is always GSLog.txt inside the configured logs folder.
                    ologSettings.FilePath = Path.Combine(_Settings._DalvoniaPaths.LogsFolder, @"GSLog.txt"); ;
                    ologSettings.MultiInstance = true;
                    ologSettings.bIsServerLog = true;
                    ologSettings.bForceFlush = true;
                }
                else
                {
                    // With logging off, the level is Message and the file path is empty.
                    // bIsServerLog and bForceFlush keep their LogSettings defaults.
                    ologSettings.MinLogLevel = LogActionType.Message;
                    ologSettings.FilePath = string.Empty;
                    ologSettings.MultiInstance = true;
                }

            }
            catch (Exception)
            {
                // The out value is replaced with a fresh LogSettings, so a caller never sees a
                // half-filled one.
                ologSettings = new LogSettings();
                return string.Empty;
            }
            return GUID;
        }

        /// <summary>
        /// Loads a plugin assembly from a path, finds the type by its full name and calls its
        /// constructor that takes a single LogSettings, passing the logSettings field. On any
        /// failure it logs, reports OnlineServiceInstanceCreationError and returns null.
        /// </summary>
        private Timeline.Online.OnlineHandlerBase CreateOnlineInstance(string sPluginPath, string sFullClassName)
        {
            // Stays null when the assembly, type or constructor cannot be found or the constructor
            // throws. A type name that does not resolve makes GetType return null, and the next
            // call then throws into the catch.
            Timeline.Online.OnlineHandlerBase oInstance = null;
            try
            {
                // Load the assembly
                Assembly assem = Assembly.LoadFrom(sPluginPath);

                // Get the type to use.
                Type myType = assem.GetType(sFullClassName);

                // Get the constructor I want to use.
                ConstructorInfo ci = myType.GetConstructor(new Type[] { typeof(LogSettings) });

                // Create the instance.
                oInstance = (Timeline.Online.OnlineHandlerBase)ci.Invoke(new object[] { logSettings });

                // Reached only after the instance was created, so this log line marks success.
                ologger.LogToFile("Creating Plugin  Instance ... Client ::" + sFullClassName, LogActionStatus.ActionStart, LogActionType.Message);
            }
            catch (Exception Ex)
            {
                // The same failure is both logged and reported, so a caller must check the
                // returned instance for null.
                ologger.LogToFile("Exception on Creatitng Plugin Instance ... Client ::" + Ex.Message, LogActionStatus.ActionStart, LogActionType.Error);
                vSendErrorMessage(DalvoniaErrorCodes.OnlineServiceInstanceCreationError, "Error on Creating Online Client Object ::: " + Ex.Message);
            }
            return oInstance;
        }

        /// <summary>
        /// Hands the XML message straight to vParseXMlToSpecifiedEvent. The writeLog argument is
        /// not read here.
        /// </summary>
        public void vSendPipeMessage(string sMessage, bool writeLog = true)
        {
            vParseXMlToSpecifiedEvent(sMessage);
        }

        /// <summary>
        /// Saves lstActionFiles, and DicRemoteSyncRequests when it is not null, to files in the
        /// state folder. Returns 99 on success and -99 on any failure. Writes run under
        /// oSerialzerLock, and each collection is locked while BinaryFormatter writes it.
        /// </summary>
        public int nSerializeActionFileList()
        {
            // Returns -99 at once when a logger exists but settings are missing, before any folder
            // or lock work.
            if (ologger != null && oSettings == null)
            {
                return -99;
            }
            try
            {
                // The state folder is created on first use. Failure to create it returns -99
                // before oSerialzerLock is taken.
                if (!Directory.Exists(oSettings.StatePath))
                {
                    Directory.CreateDirectory(oSettings.StatePath);
                    if (ologger != null)
                    {
                        ologger.LogToFile(" State Path Directory does not exists ::: Creating @ " + oSettings.StatePath,
                        LogActionStatus.ActionStart,
                        LogActionType.Message
                       );
                    }
                }
            }
            catch (Exception Ex)
            {
                if (ologger != null)
                {
                    ologger.LogToFile("Error Creating State Path Directory ::: Creating @ " + oSettings.StatePath + "   Ex Message :: " + Ex.Message,
                  LogActionStatus.ActionStart,
                  LogActionType.Message
                  );
                }

                // This early -99 comes before the try/finally, so no Monitor.Exit runs for it.
                return -99;
            }


            FileStream fsPersistedFilesList = null;
            FileStream fsRemoteSyncRequests = null;
            // Serialize the list as object for restoring 
            try
            {
                if (ologger != null)
                {
                    ologger.LogToFile(" BEGIN SERIALZE THE FILES LIST ",
                                                LogActionStatus.ActionStart,
                                                LogActionType.Message
                                                );
                }
                // oSerialzerLock is held from here until the finally block, so a second call waits
                // until this one has written both files.
                Monitor.Enter(oSerialzerLock);

                // Writing The Files List
                // Write to a temp file then delete and move the file to existsing one
                // To avoid corruption if service stop will murder
                fsPersistedFilesList = new FileStream(this.oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager.dat.temp", FileMode.Create, FileAccess.ReadWrite);
                // BinaryFormatter writes the whole dictionary with its OnlineFile values. Reading
                // it back needs the same types.
                BinaryFormatter bfActionFiles = new BinaryFormatter();
                lock (lstActionFiles)
                {
                    bfActionFiles.Serialize(fsPersistedFilesList, lstActionFiles);
                }
                fsPersistedFilesList.Close();
                // File.Delete does not throw when OnlineManager.dat is absent, so the first save
                // also works. File.Move then fails if the target still exists, which is why the
                // delete comes first.
                File.Delete(this.oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager.dat");
                File.Move(this.oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager.dat.temp", this.oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager.dat");
                // End Writing the Files List

                if (DicRemoteSyncRequests != null)
                {
                    // Start Writing the RemoteSync List
                    // Write to a temp file then delete and move the file to existsing one
                    // To avoid corruption if service stop will murder
                    fsRemoteSyncRequests = new FileStream(this.oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager_RemoteSync.dat.temp", FileMode.Create, FileAccess.ReadWrite);
                    BinaryFormatter bfRemoteSyncRequests = new BinaryFormatter();
                    lock (DicRemoteSyncRequests)
                    {
                        bfRemoteSyncRequests.Serialize(fsRemoteSyncRequests, DicRemoteSyncRequests);
                    }
                    fsRemoteSyncRequests.Close();
                    File.Delete(this.oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager_RemoteSync.dat");
                    File.Move(this.oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager_RemoteSync.dat.temp", this.oSettings.StatePath + Path.DirectorySeparatorChar + "OnlineManager_RemoteSync.dat");
                    // End Writing the RemoteSync List
                }

                // 99 is returned only after both writes and renames succeed, and the finally block
                // runs before control leaves.
                return 99;
            }
            catch (System.IO.FileNotFoundException FileNotExistedEx)
            {
                // Each exception type is logged in the same way and returns -99. The specific
                // catches differ only in the type they match.
                if (ologger != null)
                {
                    ologger.LogToFile(" Error Occured while Serializing Action files List  ::: " + FileNotExistedEx.Message,
                                   LogActionStatus.ActionStart,
                                   LogActionType.Error);
                }

                return -99;
            }
            catch (System.FieldAccessException FieldAccessExceptionEx)
            {

                if (ologger != null)
                {
                    ologger.LogToFile(" Error Occured while Serializing Action files List  ::: " + FieldAccessExceptionEx.Message,
                                  LogActionStatus.ActionStart,
                                  LogActionType.Error);
                }

                return -99;
            }
            catch (System.IO.IOException ioEx)
            {
                if (ologger != null)
                {
                    ologger.LogToFile(" Error Occured while Serializing Action files List  ::: " + ioEx.Message,
                                    LogActionStatus.ActionStart,
                                    LogActionType.Error);
                }

                return -99;
            }
            catch (Exception Ex)
            {
                if (ologger != null)
                {
                    ologger.LogToFile(" Error Occured while Serializing Action files List  ::: " + Ex.Message,
                                   LogActionStatus.ActionStart,
                                   LogActionType.Error);
                }

                return -99;
            }
            finally
            {
                // Streams that were already closed after a successful write are closed again here.
                // Closing a FileStream twice has no further effect.
                if (fsPersistedFilesList != null)
                {
                    fsPersistedFilesList.Close();
                }
                if (fsRemoteSyncRequests != null)
                {
                    fsRemoteSyncRequests.Close();
                }

                // Releases oSerialzerLock on every path that entered the try, including returns
                // from the catch blocks.
                Monitor.Exit(oSerialzerLock);
                if (ologger != null)
                {
                    ologger.LogToFile(" end SERIALZE THE FILES LIST ",
                                                LogActionStatus.ActionStart,
                                                LogActionType.Message
                                                );
                }
            }
        }

        /// <summary>
        /// Reports an error code and message. It may send an Error response down the pipe and
        /// always logs a trimmed call stack. Then it chooses one path: pause and arm the connection
        /// resume timer, pause and start a 30-minute invalid-session timer, or abort the online
        /// object and set bOnlineErrorOccured. Its own failures are only logged.
        /// </summary>
        public void vSendErrorMessage(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                // bIsInternalException is reset on each call and is read later by the resume
                // thread. It is a shared field, so a later call can change it before that thread
                // reads it.
                bIsInternalException = false;
                // OnlineInternalError outside a download is treated as an internal client fault.
                // It is remapped to TestConnectionInternalError, its message is kept, and the pipe
                // message below is suppressed.
                if (errorCode == DalvoniaErrorCodes.OnlineInternalError && enumCurrentAction != OnlineAction.Download)
                {
                    // This should be an error of the Internal Client Exception
                    bIsInternalException = true;
                    sLastInternalExceptionMessage = sErrorMessage;
                    errorCode = DalvoniaErrorCodes.TestConnectionInternalError;
                }

                // Captures the current call stack and drops frames for vSendErrorMessage itself.
                // Each remaining frame is written as "Type::Method", for example
                // "DalvoniaOnlineManager::vCompressFiles".
                StackTrace stackTrace = new StackTrace();
                StackFrame[] sfStackFrames = stackTrace.GetFrames();
                string sStackTrace = string.Empty;
                foreach (StackFrame sfStackFrame in sfStackFrames)
                {
                    MethodBase mbFrameMethod = sfStackFrame.GetMethod();
                    if (!mbFrameMethod.Name.Equals("vSendErrorMessage"))
                    {
                        // A frame with no ReflectedType, such as a dynamic method, is written with
                        // an empty type part, for example "::Method".
                        sStackTrace += string.Format("{0}::{1}", mbFrameMethod.ReflectedType != null ? mbFrameMethod.ReflectedType.Name : string.Empty, mbFrameMethod.Name) + Environment.NewLine;
                    }
                }
                string sExceptionStackTrace = sErrorMessage + Environment.NewLine + "Stack Trace: " + Environment.NewLine + sStackTrace;

                // The response is built with the current sGUID and nID, and ErrorCode and Message
                // are appended under OnlineApi/Response.
                XmlDocument docErrorMessage = xmlDocBuildResponse("Error", sGUID, nID);
                XmlElement xeResponseNode = (XmlElement)docErrorMessage.SelectSingleNode("OnlineApi/Response");

                XmlElement xeErrorCode = docErrorMessage.CreateElement("ErrorCode");
                // OnlineInvalidSessionException is sent as the TestConnectionInternalError number,
                // but the real code still decides the branch taken below.
                xeErrorCode.InnerText = errorCode == DalvoniaErrorCodes.OnlineInvalidSessionException ?
                    Convert.ToInt32(DalvoniaErrorCodes.TestConnectionInternalError).ToString() :
                    Convert.ToInt32(errorCode).ToString();

                xeResponseNode.AppendChild(xeErrorCode);

                XmlElement xeErrorMessage = docErrorMessage.CreateElement("Message");
                // An empty message falls back to the enum name of the code, for example
                // "OnlineInternalError".
                xeErrorMessage.InnerText = string.IsNullOrEmpty(sErrorMessage) ? errorCode.ToString() : sErrorMessage;
                xeResponseNode.AppendChild(xeErrorMessage);


                // Internal client faults are not sent down the pipe. They are only logged and may
                // trigger the resume path.
                if (bIsInternalException == false)
                {
                    vSendPipeMessage(docErrorMessage.OuterXml, true);
                }

                if (ologger != null)
                {
                    // The full text with the trimmed stack is logged at Debug level, so it appears
                    // only when that level is enabled.
                    ologger.LogToFile("Error Occured While Running  :: Exception Message :: " + sExceptionStackTrace,
                                       LogActionStatus.ActionStart,
                                       LogActionType.Debug
                                     );
                }

                // The pause-and-resume path is taken only for TestConnectionInternalError while
                // some transfer or file action is marked as running. Otherwise the code falls to
                // the invalid-session check or to the abort path.
                if (errorCode == DalvoniaErrorCodes.TestConnectionInternalError &&
                    (enumCurrentAction == OnlineAction.Download ||
                     enumCurrentAction == OnlineAction.Upload ||
                     bIsDeletecAction ||
                     bIsRemoteSyncAction ||
                     bIsDownloadFromLinkAction ||
                     bIsDeDupAction ||
                     bIsRemoveAction ||
                     bIsRenameAction))
                {
                    // Pausing and arming the timer run on a new thread, so the caller is not
                    // blocked by vProcessPuaseAction.
                    new Thread(() =>
                    {
                        // The thread uses the invariant culture, since CultureInfo with an empty
                        // name is the invariant culture.
                        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                        // Work is paused first. The timer is then armed only when a network
                        // interface is reported as available.
                        vProcessPuaseAction();
                        if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                        {
                            if (bIsInternalException)
                            {
                                // 1000 × 60 × 3 = 180000 ms, a retry every three minutes, used for
                                // internal client faults.
                                oConnectionResumeTimer.Interval = 1000 * 60 * 3; // Every Three Minutes
                                oConnectionResumeTimer.Enabled = true;
                            }
                            else
                            {
                                // Other connection errors keep the timer's existing Interval and
                                // only enable it.
                                oConnectionResumeTimer.Enabled = true;
                            }
                        }
                    }).Start();
                }
                else if (errorCode == DalvoniaErrorCodes.OnlineInvalidSessionException)
                {
                    if (ologger != null)
                    {
                        ologger.LogToFile("Error Occured While Running  :: Invalid Session 'May be due to change of IP Address !!! starting Half an hour Timer '",
                                               LogActionStatus.ActionStart,
                                               LogActionType.Debug
                                             );
                    }
                    // The invalid-session path also pauses work on a separate thread before arming
                    // its timer.
                    new Thread(() =>
                    {
                        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                        vProcessPuaseAction();
                        if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                        {
                            // Each call here creates a new timer and attaches the elapsed handler
                            // to it. The field then refers only to the newest timer.
                            oInvalidSessionResumeTimer = new System.Timers.Timer();
                            oInvalidSessionResumeTimer.Elapsed += new ElapsedEventHandler(oInvalidSessionResumeTimer_Elapsed);
                            // 1000 × 60 × 30 = 1800000 ms, a retry every thirty minutes.
                            oInvalidSessionResumeTimer.Interval = 1000 * 60 * 30; // Every Half an Hour 
                            oInvalidSessionResumeTimer.Enabled = true;
                        }
                    }).Start();
                }
                else
                {
                    // Every other error stops the online client with Abort(1), when one exists,
                    // and sets bOnlineErrorOccured.
                    if (onlineObject != null)
                    {
                        onlineObject.Abort(1);
                    }
                    bOnlineErrorOccured = true;
                }
            }
            catch (Exception Ex)
            {
                // Failures inside error reporting are only logged at Debug level, so
                // vSendErrorMessage never throws to its callers.
                if (ologger != null)
                {
                    ologger.LogToFile("Expetion on vSendErrorMessage ... Ex Message ::: " + Ex.Message,
                                           LogActionStatus.ActionStart,
                                           LogActionType.Debug
                                         );
                }
            }
        }

    }
}

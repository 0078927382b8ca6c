/*
 * Carries out one engine request described by an action XML document. The constructor numbers the
 * request and reads its GUID; vProcessActions loads the document, creates the storage client and
 * sends the action element to the upload, duplicate check, delete or rename routine. Each result
 * goes back as an OnlineApi reply built by xmlDocBuildResponse and passed to vSendPipeMessage, and
 * vParseXMlToSpecifiedEvent turns such a reply into the matching raise call. The work loops share
 * ResumeSignal and bOnlineErrorOccured: they wait on the signal before storage calls and stop once
 * the flag is set. Pausing resets the signal, the resume timers set it, and vAbortAction sets
 * both.
 */
using GenieLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Timers;
using System.Xml;
using Timeline.Online;
using Dalvonia.CommonTypes;
using DalvoniaSharedLib;

namespace BririRo
{
    public partial class DalvoniaOnlineManager
    {
        #region Members

        /// <summary>
        /// Keyed by FileSource. vRemoveFromLists removes entries while holding a lock on this
        /// dictionary.
        /// </summary>
        Dictionary<string, OnlineFile> lstActionFiles = new Dictionary<string, OnlineFile>();
        /// <summary>
        /// Read right after vLoadFilesFromBackupCacheFolder or vLoadGSXMLFilesForTDB runs. Entries
        /// leave it only through vRemoveFromLists, under a lock on the list itself, so readers copy
        /// it before looping.
        /// </summary>
        List<OnlineFile> lstFilesToBeUploaded = new List<OnlineFile>();
        List<OnlineFile> lstFilesToBeCheckedForDeDuplication = new List<OnlineFile>();
        /// <summary>
        /// Each temp descriptor path that vUploadTempFolder has started on, added under a lock on
        /// the list.
        /// </summary>
        List<string> lstUploadTempDirPaths = new List<string>();
        int nOriginalUploadedCount;
        object TDBzScanningLock = new object();
        object GSXMLzScanningLock = new object();
        // Static: every OM of the process saves to the same state file.
        static object oSerialzerLock = new object();
        Logger ologger;
        Dalvonia.Settings oSettings;
        Dalvonia.Settings _Settings;
        LogSettings logSettings;
        string sUploadQueriesSeperator = ";";
        /// <summary>
        /// Created set, so loops run at once. While it is reset, every WaitOne blocks until a timer
        /// or vAbortAction sets it again.
        /// </summary>
        ManualResetEvent ResumeSignal = new ManualResetEvent(true);
        Dictionary<string, object> DicRemoteSyncRequests;
        bool bIsInternalException;
        string sLastInternalExceptionMessage;
        OnlineAction enumCurrentAction;
        bool bIsDeletecAction;
        bool bIsRemoteSyncAction;
        bool bIsDownloadFromLinkAction;
        bool bIsDeDupAction;
        bool bIsRemoveAction;
        bool bIsRenameAction;
        /// <summary>
        /// Once true, each upload or duplicate check loop stops at its next check. vAbortAction
        /// sets it.
        /// </summary>
        bool bOnlineErrorOccured;
        string sGUID;
        int nID;
        System.Timers.Timer oConnectionResumeTimer;
        System.Timers.Timer oInvalidSessionResumeTimer;
        Timeline.Online.OnlineHandlerBase onlineObject;
        string sActionXMLFilePath;
        /// <summary>
        /// Static, so request numbers stay unique across every OM in the process.
        /// </summary>
        static int nLastRequestID;
        // Files up to this size whose DisableMerge is false go to the storage as one bundle.
        const long lBundleFileSizeLimit = 1024 * 1024;
        // How long the upload loop sleeps while the backup cache holds nothing to upload.
        const int nEmptyCacheSleepMilliseconds = 2000;

        #endregion

        #region Constructor

        /// <summary>
        /// One OM per engine request: sActionXMLFilePath is the action document the engine handler
        /// wrote (OnlineApi/GUID, OnlineApi/Action/Global, the action element). vProcessActions
        /// carries it out; the events of SharedEvents carry the replies.
        /// </summary>
        public DalvoniaOnlineManager(string sActionXMLFilePath)
        {
            this.sActionXMLFilePath = sActionXMLFilePath;
            // oSettings and _Settings hold the same Settings instance.
            ologger = CoreStaticMembers.ologger;
            oSettings = Dalvonia.Settings.GetInstance();
            _Settings = oSettings;
            // Interlocked gives two constructors running at once different numbers. The first OM
            // gets 1, the next 2.
            nID = Interlocked.Increment(ref nLastRequestID);
            // The GUID and log settings come from the document before any action runs, so every
            // reply can carry the GUID.
            sGUID = sGetActionGUID(sActionXMLFilePath, out logSettings);
            // 60,000 ms. The timer is created but not started here. Its handler turns it off
            // again, so one elapse releases one pause.
            oConnectionResumeTimer = new System.Timers.Timer(1000 * 60);
            oConnectionResumeTimer.Elapsed += new ElapsedEventHandler(oConnectionResumeTimer_Elapsed);
        }

        #endregion

        #region Actions

        /// <summary>
        /// Creates the storage client and runs the action the document names. However it ends,
        /// the state file is written and OnlineHandlerActionCompleteEvent raised.
        /// </summary>
        public void vProcessActions()
        {
            try
            {
                XmlDocument docAction = new XmlDocument();
                // A missing or malformed file throws here. The general catch reports it, and
                // finally still sends ActionComplete.
                docAction.Load(sActionXMLFilePath);
                // Takes the first child of Action that is not Global. If there is none, xeRequest
                // is null and the next line throws, which is reported as OnlineInternalError.
                XmlElement xeRequest = (XmlElement)docAction.SelectSingleNode("OnlineApi/Action/*[name() != 'Global']");
                // GetAttribute gives an empty string when Folder is absent. Delete, Remove and
                // Rename read their Item children instead.
                string sFolder = xeRequest.GetAttribute("Folder");

                onlineObject = CreateOnlineInstance(sGetPluginPath(), oSettings._OnlineSettings.PluginClass);
                if (onlineObject == null)
                {
                    // Returning here still runs finally, so the state file is written and
                    // ActionComplete is sent, but no error reply goes out.
                    return;
                }
                ologger.LogToFile("OM Action " + xeRequest.Name + " ::: " + sGUID, LogActionStatus.ActionStart, LogActionType.Message);
                // An unknown element name matches no case and does nothing, yet ActionComplete is
                // still sent.
                switch (xeRequest.Name)
                {
                    case "Upload":
                        enumCurrentAction = OnlineAction.Upload;
                        vUploadCacheFolder(sFolder);
                        break;
                    case "UploadTemp":
                        // Both upload forms use the same OnlineAction value. Only the folder
                        // handling differs.
                        enumCurrentAction = OnlineAction.Upload;
                        // Convert.ToBoolean accepts "true" or "false" in any case. An absent
                        // attribute gives an empty string, which throws FormatException and is
                        // reported through the catch below.
                        vUploadTempFolder(sFolder, Convert.ToBoolean(xeRequest.GetAttribute("Thumbs")), Convert.ToBoolean(xeRequest.GetAttribute("Archive")));
                        break;
                    case "CheckDeDup":
                        bIsDeDupAction = true;
                        vCheckDeDup(sFolder);
                        break;
                    case "Delete":
                        bIsDeletecAction = true;
                        // true: a Delete reports each item's result, while a Remove with false
                        // reports nothing.
                        vDeleteItems(xeRequest.SelectNodes("Item"), true);
                        break;
                    case "Remove":
                        bIsRemoveAction = true;
                        vDeleteItems(xeRequest.SelectNodes("Item"), false);
                        break;
                    case "Rename":
                        bIsRenameAction = true;
                        vRenameItems(xeRequest.SelectNodes("Item"));
                        break;
                }
            }
            catch (ThreadAbortException)
            {
                // The runtime raises ThreadAbortException again when this catch ends, but finally
                // still runs first.
                ologger.LogToFile("OM Action aborted ::: " + sGUID, LogActionStatus.ActionStart, LogActionType.Message);
            }
            catch (Exception Ex)
            {
                ologger.LogToFile("Error on OM Action ::: " + sGUID + " Ex Message " + Ex.Message, LogActionStatus.ActionStart, LogActionType.Error);
                // The engine gets the message before ActionComplete, because finally runs after
                // this catch.
                vSendErrorMessage(DalvoniaErrorCodes.OnlineInternalError, Ex.Message);
            }
            finally
            {
                // The state is saved before ActionComplete goes out, so it is on disk by the time
                // that reply is sent.
                nSerializeActionFileList();
                // GUID and nID in the reply tie ActionComplete to this request.
                vSendPipeMessage(xmlDocBuildResponse("ActionComplete", sGUID, nID).OuterXml);
            }
        }

        /// <summary>
        /// The plugin path from the settings; a relative one is beside the program.
        /// </summary>
        string sGetPluginPath()
        {
            // A null PluginPath becomes empty, and an empty path is not rooted.
            string sPluginPath = oSettings._OnlineSettings.PluginPath ?? string.Empty;
            // "Plugins\x.dll" becomes BaseDirectory\Plugins\x.dll. An empty path gives the base
            // directory itself.
            return Path.IsPathRooted(sPluginPath) ? sPluginPath : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sPluginPath);
        }

        /// <summary>
        /// Keeps uploading the backup cache until aborted or an error stops the client. Sleeps
        /// while nothing is pending.
        /// </summary>
        void vUploadCacheFolder(string sFolder)
        {
            // The flag is the only exit, so this loop runs until vAbortAction or an error sets it.
            while (!bOnlineErrorOccured)
            {
                ResumeSignal.WaitOne();
                // Account changes are reported at the start of every pass, even an idle one.
                vReportAccountChanges();
                vLoadFilesFromBackupCacheFolder(sFolder);
                if (lstFilesToBeUploaded.Count == 0)
                {
                    // Waits 2 seconds before loading the cache folder again.
                    Thread.Sleep(nEmptyCacheSleepMilliseconds);
                    continue;
                }

                List<OnlineFile> lstPending;
                // The copy is taken under the lock because vFinishUpload removes uploaded entries
                // from the live list while this pass runs.
                lock (lstFilesToBeUploaded)
                {
                    lstPending = new List<OnlineFile>(lstFilesToBeUploaded);
                }
                Dictionary<string, OnlineFile> DicBundle = new Dictionary<string, OnlineFile>();
                foreach (OnlineFile ofFile in lstPending)
                {
                    // With the 1,048,576-byte limit, a 300 KB file with DisableMerge false joins
                    // the bundle. A 2 MB file, or any file with DisableMerge true, is uploaded on
                    // its own right away.
                    if (!ofFile.DisableMerge && ofFile.FileSize <= lBundleFileSizeLimit)
                    {
                        // Dictionary.Add throws on a second entry with the same FileSource. The
                        // exception ends the action through vProcessActions' catch.
                        DicBundle.Add(ofFile.FileSource, ofFile);
                    }
                    else
                    {
                        vUploadFile(ofFile);
                    }
                }
                // A bundle needs at least two files. A single small file goes through vUploadFile,
                // so it is never zipped alone.
                if (DicBundle.Count > 1)
                {
                    vUploadBundle(DicBundle);
                }
                else
                {
                    foreach (OnlineFile ofFile in DicBundle.Values)
                    {
                        vUploadFile(ofFile);
                    }
                }
            }
        }

        /// <summary>
        /// Uploads the temp folder's descriptors one by one: the settings archive when bArchive,
        /// the others (thumbnails) when bThumbs.
        /// </summary>
        void vUploadTempFolder(string sFolder, bool bThumbs, bool bArchive)
        {
            // Only *.gsxml files directly in sFolder are taken; subfolders are not searched.
            foreach (string sGsXMLFilePath in Directory.GetFiles(sFolder, "*.gsxml"))
            {
                ResumeSignal.WaitOne();
                // The flag is checked after each wait, so an abort or error stops before the next
                // descriptor.
                if (bOnlineErrorOccured)
                {
                    break;
                }
                lock (lstUploadTempDirPaths)
                {
                    lstUploadTempDirPaths.Add(sGsXMLFilePath);
                }
                vLoadGSXMLFilesForTDB(sGsXMLFilePath);
                // ToArray copies the list, because vFinishUpload removes uploaded entries from it
                // during this loop.
                foreach (OnlineFile ofFile in lstFilesToBeUploaded.ToArray())
                {
                    // Archive entries upload only when bArchive is set, the rest only when bThumbs
                    // is set. With Thumbs true and Archive false, just the non-archive pending
                    // entries go.
                    if (ofFile.FileStatus == OnlineFileStatus.Pending && (ofFile.IsDalvoniaDataArchive ? bArchive : bThumbs))
                    {
                        vUploadFile(ofFile);
                    }
                }
            }
        }

        void vUploadFile(OnlineFile ofFile)
        {
            ResumeSignal.WaitOne();
            if (bOnlineErrorOccured)
            {
                return;
            }
            // The start time covers only this upload. vFinishUpload uses it for the speed reply.
            DateTime dtiStart = DateTime.Now;
            DalvoniaErrorCodes errorCode = onlineObject.UploadFile(ofFile.FileSource, ofFile);
            vFinishUpload(new List<OnlineFile> { ofFile }, errorCode, dtiStart);
        }

        /// <summary>
        /// Packs the small files into one zip with vCompressFiles and uploads it as one bundle.
        /// </summary>
        void vUploadBundle(Dictionary<string, OnlineFile> DicBundle)
        {
            ResumeSignal.WaitOne();
            if (bOnlineErrorOccured)
            {
                return;
            }
            DateTime dtiStart = DateTime.Now;
            // The zip is built in the settings' temp folder from every bundled file.
            FileInfo fiBundle = vCompressFiles(DicBundle, oSettings.TempFolderPath, 64 * 1024, sGUID);
            if (fiBundle == null)
            {
                // With no zip, nothing is reported and the files stay queued, so the next pass of
                // vUploadCacheFolder tries them again.
                return;
            }
            try
            {
                // One storage call and one error code cover every file in the bundle.
                DalvoniaErrorCodes errorCode = onlineObject.UploadBundle(fiBundle.FullName, new List<OnlineFile>(DicBundle.Values));
                vFinishUpload(new List<OnlineFile>(DicBundle.Values), errorCode, dtiStart);
            }
            finally
            {
                // The zip is deleted whether the upload succeeded, failed or threw.
                File.Delete(fiBundle.FullName);
            }
        }

        /// <summary>
        /// Asks the storage, by FileHash, whether it holds each DeDupTemp descriptor's content.
        /// Held files are reported as uploaded and their descriptors deleted; the others become
        /// "._GSxml" and are reported in DeDuplicationFailedEvent for the engine to compress.
        /// </summary>
        void vCheckDeDup(string sFolder)
        {
            vReportAccountChanges();
            // Same preparation as an upload pass: the queue is reloaded from the folder.
            vLoadFilesFromBackupCacheFolder(sFolder);

            List<OnlineFile> lstHeld = new List<OnlineFile>();
            List<OnlineFile> lstMissing = new List<OnlineFile>();
            List<string> lstIDz = new List<string>();
            // Copied, because vRemoveFromLists changes the live list inside this loop.
            foreach (OnlineFile ofFile in lstFilesToBeUploaded.ToArray())
            {
                ResumeSignal.WaitOne();
                if (bOnlineErrorOccured)
                {
                    break;
                }
                bool bHeld;
                string sFileID;
                DalvoniaErrorCodes errorCode = onlineObject.IsContentHeld(ofFile, out bHeld, out sFileID);
                // The first failed check stops all later checks. Files already found held are
                // still reported below, because this is break, not return.
                if (errorCode != DalvoniaErrorCodes.ERR_OK)
                {
                    vSendErrorMessage(errorCode, "Duplicate check failed for " + ofFile.CallBackPath);
                    break;
                }
                if (bHeld)
                {
                    lstHeld.Add(ofFile);
                    continue;
                }
                // The descriptor sits beside the data file, named after it plus ".gsxml". The new
                // extension keeps the *.gsxml loaders from taking it, and
                // sArrCheckForPendingCheckDeDupGSXML renames leftovers back.
                File.Move(ofFile.FileName + ".gsxml", ofFile.FileName + "._GSxml");
                // Dropped from the queue, so a later upload pass does not upload it.
                vRemoveFromLists(ofFile);
                lstMissing.Add(ofFile);
                // lstIDz stays index-aligned with lstMissing; the response loop below pairs them
                // by i.
                lstIDz.Add(sFileID);
            }

            if (lstHeld.Count > 0)
            {
                // Held content counts as uploaded: vFinishUpload reports it and deletes its local
                // data file and descriptor.
                vFinishUpload(lstHeld, DalvoniaErrorCodes.ERR_OK, DateTime.Now);
            }
            if (lstMissing.Count > 0)
            {
                XmlDocument docResponse = xmlDocBuildResponse("DeDupFailed", sGUID, nID);
                for (int i = 0; i < lstMissing.Count; i++)
                {
                    XmlElement xeFile = xeAppendFile(docResponse, lstMissing[i]);
                    xeFile.SetAttribute("GUID", sEncodeToUTF864(lstMissing[i].FileName));
                    xeFile.SetAttribute("ID", lstIDz[i]);
                    // Every missing file carries this code, so the engine treats it as not backed
                    // up yet.
                    xeFile.SetAttribute("ErrorCode", Convert.ToInt32(DalvoniaErrorCodes.ERR_SERVER_PROTOCOL_DECODE_BACKUP_USAGE_FILE_NOT_BACKUPED).ToString());
                }
                vSendPipeMessage(docResponse.OuterXml);
            }
        }

        /// <summary>
        /// Reports an upload (or a held duplicate) in UploadFilesCompleteEvent, then deletes what
        /// is left of the data files and descriptors. A failed upload is reported as an error and
        /// its files stay queued.
        /// </summary>
        void vFinishUpload(List<OnlineFile> lstFiles, DalvoniaErrorCodes errorCode, DateTime dtiStart)
        {
            // Callers always pass at least one file, and only the first is named. On failure
            // nothing is deleted or dequeued, so the files stay queued.
            if (errorCode != DalvoniaErrorCodes.ERR_OK)
            {
                vSendErrorMessage(errorCode, "Storage error " + errorCode + " on uploading " + lstFiles[0].CallBackPath);
                return;
            }

            // Sums FileSize, not FileUnCompressedSize, so the speed counts the bytes actually
            // sent.
            long lBytes = 0;
            XmlDocument docResponse = xmlDocBuildResponse("UploadComplete", sGUID, nID);
            foreach (OnlineFile ofFile in lstFiles)
            {
                ofFile.FileStatus = OnlineFileStatus.Uploaded;
                XmlElement xeFile = xeAppendFile(docResponse, ofFile);
                // GUID is the Base64 of the cache file name; Name, set by xeAppendFile, is the
                // Base64 of the callback path.
                xeFile.SetAttribute("GUID", sEncodeToUTF864(ofFile.FileName));
                xeFile.SetAttribute("CachePath", ofFile.FileName);
                xeFile.SetAttribute("Size", ofFile.FileUnCompressedSize.ToString());
                xeFile.SetAttribute("ModificationDate", ofFile.FileModifcationDate.ToString());
                xeFile.SetAttribute("Flags", ((int)ofFile.FileFlags).ToString());
                xeFile.SetAttribute("ErrorCode", Convert.ToInt32(DalvoniaErrorCodes.SUCCESS).ToString());
                lBytes += ofFile.FileSize;

                // One Progress reply per file is sent, all before the single UploadComplete reply.
                XmlDocument docProgress = xmlDocBuildResponse("Progress", sGUID, nID);
                XmlElement xeProgress = (XmlElement)docProgress.SelectSingleNode("OnlineApi/Response");
                xeProgress.SetAttribute("Path", ofFile.CallBackPath);
                vSendPipeMessage(docProgress.OuterXml);
            }
            vSendPipeMessage(docResponse.OuterXml);

            // The 0.001 floor prevents a division by zero. For example, 1,048,576 bytes in 0.5 s
            // gives 2,097,152 bytes per second.
            double dSeconds = Math.Max((DateTime.Now - dtiStart).TotalSeconds, 0.001);
            XmlDocument docSpeed = xmlDocBuildResponse("Speed", sGUID, nID);
            ((XmlElement)docSpeed.SelectSingleNode("OnlineApi/Response")).SetAttribute("BytesPerSecond", (lBytes / dSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture));
            vSendPipeMessage(docSpeed.OuterXml);

            foreach (OnlineFile ofFile in lstFiles)
            {
                // Deletion comes after the replies are sent. File.Delete raises no error for a
                // file that is already gone.
                File.Delete(ofFile.FileName);
                File.Delete(ofFile.FileName + ".gsxml");
                vRemoveFromLists(ofFile);
            }
        }

        void vRemoveFromLists(OnlineFile ofFile)
        {
            // Each collection is locked on its own object, so a reader of one list never waits on
            // the other.
            lock (lstActionFiles)
            {
                lstActionFiles.Remove(ofFile.FileSource);
            }
            lock (lstFilesToBeUploaded)
            {
                lstFilesToBeUploaded.Remove(ofFile);
            }
        }

        /// <summary>
        /// Delete (purge) and Remove: each item's file (Path) or, without a path, the files under
        /// the path hash (ID) are deleted from the storage. A Delete also reports each item's
        /// result.
        /// </summary>
        void vDeleteItems(XmlNodeList xnlItems, bool bReportStates)
        {
            // Keyed by Path, or by ID when Path is empty. A repeated key keeps the last result.
            Dictionary<string, bool> DicStates = new Dictionary<string, bool>();
            foreach (XmlElement xeItem in xnlItems)
            {
                ResumeSignal.WaitOne();
                string sPath = xeItem.GetAttribute("Path");
                // Both Path and ID are handed to the client; an empty Path means the files under
                // that ID.
                DalvoniaErrorCodes errorCode = onlineObject.DeleteFile(sPath, xeItem.GetAttribute("ID"));
                DicStates[string.IsNullOrEmpty(sPath) ? xeItem.GetAttribute("ID") : sPath] = errorCode == DalvoniaErrorCodes.ERR_OK;
                // The failing item is already recorded as false, so the Delete report includes it.
                // Items after it are neither tried nor reported.
                if (errorCode != DalvoniaErrorCodes.ERR_OK)
                {
                    vSendErrorMessage(errorCode, "Storage error " + errorCode + " on deleting " + sPath);
                    break;
                }
            }
            // Remove stops here without a report.
            if (bReportStates)
            {
                XmlDocument docResponse = xmlDocBuildResponse("DeleteComplete", sGUID, nID);
                foreach (KeyValuePair<string, bool> kvState in DicStates)
                {
                    XmlElement xeFile = docResponse.CreateElement("File");
                    xeFile.SetAttribute("Path", kvState.Key);
                    xeFile.SetAttribute("Deleted", kvState.Value.ToString());
                    docResponse.SelectSingleNode("OnlineApi/Response").AppendChild(xeFile);
                }
                vSendPipeMessage(docResponse.OuterXml);
            }
        }

        void vRenameItems(XmlNodeList xnlItems)
        {
            foreach (XmlElement xeItem in xnlItems)
            {
                ResumeSignal.WaitOne();
                // Stops at the first failure. Renames done before it stay in place.
                DalvoniaErrorCodes errorCode = onlineObject.RenameFile(xeItem.GetAttribute("Path"), xeItem.GetAttribute("NewPath"));
                if (errorCode != DalvoniaErrorCodes.ERR_OK)
                {
                    vSendErrorMessage(errorCode, "Storage error " + errorCode + " on renaming " + xeItem.GetAttribute("Path"));
                    break;
                }
            }
        }

        /// <summary>
        /// Files deleted on the web and changed user flags, as the storage reports them.
        /// </summary>
        void vReportAccountChanges()
        {
            List<string> lstWebDeleted = new List<string>();
            DalvoniaErrorCodes errorCode = onlineObject.GetWebDeletedFiles(lstWebDeleted);
            // A failed query is skipped without an error reply, as is an empty list.
            if (errorCode == DalvoniaErrorCodes.ERR_OK && lstWebDeleted.Count > 0)
            {
                XmlDocument docResponse = xmlDocBuildResponse("WebDeleted", sGUID, nID);
                foreach (string sPath in lstWebDeleted)
                {
                    XmlElement xeFile = docResponse.CreateElement("File");
                    xeFile.SetAttribute("Path", sPath);
                    docResponse.SelectSingleNode("OnlineApi/Response").AppendChild(xeFile);
                }
                vSendPipeMessage(docResponse.OuterXml);
            }

            int nFlags;
            bool bChanged;
            errorCode = onlineObject.GetUserFlags(out nFlags, out bChanged);
            // Flags are sent only when the storage says they changed.
            if (errorCode == DalvoniaErrorCodes.ERR_OK && bChanged)
            {
                XmlDocument docResponse = xmlDocBuildResponse("UserFlags", sGUID, nID);
                ((XmlElement)docResponse.SelectSingleNode("OnlineApi/Response")).SetAttribute("Flags", nFlags.ToString());
                vSendPipeMessage(docResponse.OuterXml);
            }
        }

        /// <summary>
        /// A File element under the response with Name, the Base64 (UTF-8, as the engine decodes)
        /// of the file's callback path.
        /// </summary>
        XmlElement xeAppendFile(XmlDocument docResponse, OnlineFile ofFile)
        {
            XmlElement xeFile = docResponse.CreateElement("File");
            // The parser hands this Base64 text on without decoding it.
            xeFile.SetAttribute("Name", sEncodeToUTF864(ofFile.CallBackPath));
            docResponse.SelectSingleNode("OnlineApi/Response").AppendChild(xeFile);
            return xeFile;
        }

        static string sEncodeToUTF864(string sText)
        {
            // For example, "a.txt" becomes "YS50eHQ=".
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sText));
        }

        #endregion

        #region Replies

        /// <summary>
        /// Builds &lt;OnlineApi&gt;&lt;GUID/&gt;&lt;ID/&gt;&lt;Response
        /// Type=.../&gt;&lt;/OnlineApi&gt;. Every other method finds the reply at
        /// "OnlineApi/Response", so this layout must not change. The parameters hide the fields of
        /// the same names; callers pass those fields.
        /// </summary>
        XmlDocument xmlDocBuildResponse(string sResponseType, string sGUID, int nID)
        {
            XmlDocument docResponse = new XmlDocument();
            XmlElement xeRoot = docResponse.CreateElement("OnlineApi");
            docResponse.AppendChild(xeRoot);
            XmlElement xeGUID = docResponse.CreateElement("GUID");
            xeGUID.InnerText = sGUID;
            xeRoot.AppendChild(xeGUID);
            XmlElement xeID = docResponse.CreateElement("ID");
            xeID.InnerText = nID.ToString();
            xeRoot.AppendChild(xeID);
            XmlElement xeResponse = docResponse.CreateElement("Response");
            xeResponse.SetAttribute("Type", sResponseType);
            xeRoot.AppendChild(xeResponse);
            return docResponse;
        }

        /// <summary>
        /// Turns one reply document back into the SharedEvents event of its type.
        /// </summary>
        void vParseXMlToSpecifiedEvent(string sMessage)
        {
            XmlDocument docMessage = new XmlDocument();
            docMessage.LoadXml(sMessage);
            // Expects the layout from xmlDocBuildResponse; any other message leaves xeResponse
            // null.
            XmlElement xeResponse = (XmlElement)docMessage.SelectSingleNode("OnlineApi/Response");
            XmlNodeList xnlFiles = xeResponse.SelectNodes("File");
            switch (xeResponse.GetAttribute("Type"))
            {
                case "Error":
                    // Error replies carry ErrorCode and Message as child elements, not attributes.
                    vRaiseError((DalvoniaErrorCodes)Convert.ToInt32(xeResponse.SelectSingleNode("ErrorCode").InnerText), xeResponse.SelectSingleNode("Message").InnerText);
                    break;
                case "UploadComplete":
                    // Both arrays follow the order of the File elements, so index i always
                    // describes one file.
                    UploadedFileInfo[] arrFiles = new UploadedFileInfo[xnlFiles.Count];
                    DalvoniaErrorCodes[] arrUploadCodes = new DalvoniaErrorCodes[xnlFiles.Count];
                    for (int i = 0; i < xnlFiles.Count; i++)
                    {
                        XmlElement xeFile = (XmlElement)xnlFiles[i];
                        arrFiles[i] = new UploadedFileInfo();
                        arrFiles[i].sFileName = xeFile.GetAttribute("Name");
                        arrFiles[i].sFileGUID = xeFile.GetAttribute("GUID");
                        arrFiles[i].sCachePath = xeFile.GetAttribute("CachePath");
                        arrFiles[i].lFileSize = Convert.ToInt64(xeFile.GetAttribute("Size"));
                        arrFiles[i].lModificationDate = Convert.ToInt64(xeFile.GetAttribute("ModificationDate"));
                        arrFiles[i].nFileFlags = Convert.ToInt32(xeFile.GetAttribute("Flags"));
                        arrUploadCodes[i] = (DalvoniaErrorCodes)Convert.ToInt32(xeFile.GetAttribute("ErrorCode"));
                    }
                    vRaiseUploadFilesComplete(arrFiles, arrUploadCodes);
                    break;
                case "DeDupFailed":
                    string[] sArrNames = new string[xnlFiles.Count];
                    string[] sArrGUIDz = new string[xnlFiles.Count];
                    string[] sArrIDz = new string[xnlFiles.Count];
                    DalvoniaErrorCodes[] arrDeDupCodes = new DalvoniaErrorCodes[xnlFiles.Count];
                    for (int i = 0; i < xnlFiles.Count; i++)
                    {
                        XmlElement xeFile = (XmlElement)xnlFiles[i];
                        sArrNames[i] = xeFile.GetAttribute("Name");
                        sArrGUIDz[i] = xeFile.GetAttribute("GUID");
                        sArrIDz[i] = xeFile.GetAttribute("ID");
                        arrDeDupCodes[i] = (DalvoniaErrorCodes)Convert.ToInt32(xeFile.GetAttribute("ErrorCode"));
                    }
                    vRaiseDeDuplicationFailed(sArrNames, arrDeDupCodes, sArrGUIDz, sArrIDz);
                    break;
                case "DeleteComplete":
                    Dictionary<string, bool> DicStates = new Dictionary<string, bool>();
                    foreach (XmlElement xeFile in xnlFiles)
                    {
                        // A repeated Path keeps the last Deleted value.
                        DicStates[xeFile.GetAttribute("Path")] = Convert.ToBoolean(xeFile.GetAttribute("Deleted"));
                    }
                    vRaiseDeleteFilesComplete(DicStates);
                    break;
                case "WebDeleted":
                    List<string> lstPaths = new List<string>();
                    foreach (XmlElement xeFile in xnlFiles)
                    {
                        lstPaths.Add(xeFile.GetAttribute("Path"));
                    }
                    vRaiseWebDeletedFiles(lstPaths);
                    break;
                case "UserFlags":
                    vRaiseUserFlagsUpdated(Convert.ToInt32(xeResponse.GetAttribute("Flags")));
                    break;
                case "Speed":
                    // Read with the invariant culture that vFinishUpload used to write it, so the
                    // decimal point matches.
                    vRaiseSpeed(Convert.ToDouble(xeResponse.GetAttribute("BytesPerSecond"), System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case "Progress":
                    // Each Progress reply stands for one whole file, so it is raised as one file
                    // at 100 percent.
                    BackupProgressInfo oProgressInfo = new BackupProgressInfo();
                    oProgressInfo.sFullFileName = xeResponse.GetAttribute("Path");
                    oProgressInfo.sFileName = Path.GetFileName(oProgressInfo.sFullFileName);
                    oProgressInfo.enumProgressState = BackupProgressState.BackingUp;
                    oProgressInfo.dFileProgressPercentage = 100;
                    oProgressInfo.nFilesCount = 1;
                    vRaiseProgress(oProgressInfo);
                    break;
                case "ActionComplete":
                    // The whole reply text is passed on unparsed.
                    vRaiseActionComplete(sMessage);
                    break;
            }
        }

        #endregion

        #region Pause and resume

        /// <summary>
        /// Pauses the work: every loop waits on ResumeSignal until a resume timer sets it.
        /// </summary>
        void vProcessPuaseAction()
        {
            // A storage call already running is not interrupted. Each loop blocks at its next
            // WaitOne.
            ResumeSignal.Reset();
            if (ologger != null)
            {
                ologger.LogToFile("OM Paused ::: " + sGUID, LogActionStatus.ActionStart, LogActionType.Message);
            }
        }

        /// <summary>
        /// Ends the action the way a storage error ends it (the client aborted,
        /// bOnlineErrorOccured), and releases a paused action so that it ends as well.
        /// </summary>
        public void vAbortAction()
        {
            if (onlineObject != null)
            {
                onlineObject.Abort(1);
            }
            // The flag is set before the signal, so loops released from a pause see it and stop
            // instead of calling the storage.
            bOnlineErrorOccured = true;
            ResumeSignal.Set();
        }

        void oConnectionResumeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Turned off first, so one elapse causes a single resume.
            oConnectionResumeTimer.Enabled = false;
            ologger.LogToFile("OM Resumed after a connection error ::: " + sGUID, LogActionStatus.ActionStart, LogActionType.Message);
            ResumeSignal.Set();
        }

        /// <summary>
        /// Retry after an invalid session: a new client (a new session) is created and the work
        /// resumes.
        /// </summary>
        void oInvalidSessionResumeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ((System.Timers.Timer)sender).Enabled = false;
            ologger.LogToFile("OM Retrying after an invalid session ::: " + sGUID, LogActionStatus.ActionStart, LogActionType.Message);
            // If no new client can be created, the signal stays reset and the work stays paused;
            // this timer is already off.
            Timeline.Online.OnlineHandlerBase oNewObject = CreateOnlineInstance(sGetPluginPath(), oSettings._OnlineSettings.PluginClass);
            if (oNewObject != null)
            {
                // The new client replaces the old before the signal is set, so resumed loops call
                // the new session.
                onlineObject = oNewObject;
                ResumeSignal.Set();
            }
        }

        #endregion
    }
}

/*
 * Reacts to events from the compressor and hash-generator plugins, from the online dedup check and
 * from several timers, and moves each source file through hashing, the dedup check, compression
 * into the backup cache, and upload. After a successful hash, a metadata file (".gsxml") is kept
 * in the DeDupTemp folder and the online dedup check is started now and then. Files the server
 * reports as not backed up are compressed again, and their pending metadata is moved into the
 * backup cache. The handlers share the skipped-file dictionary (keyed by lower-cased path),
 * m_backupList, the DeDupTemp slot semaphore and several run flags. They lock the dictionary and
 * the watcher lists because the events and timers can fire on different threads.
 */
using System;
using System.Collections.Generic;
using System.Runtime;

using System.Threading;
using System.Timers;

using System.Data;
using System.IO;
using System.Security.Cryptography;

using Microsoft.Win32;

using DalvoniaSharedLib;

using GenieLog;
using VSSManager;

using Dalvonia.Versioning;
using Dalvonia.CommonTypes;
using Dalvonia.ContinueBackupManager;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        /// <summary>
        /// Runs when the compressor finishes one file. On success it updates the versioning record
        /// and the upload progress when CES is enabled, may start the upload thread, and clears the
        /// file from the skipped list. On failure it records the file as skipped so it is tried
        /// again. Returns early, before any of this, only when CES is on and the backup was
        /// aborted.
        /// </summary>
        private void _ICompressorBackupPlugin_FileProcessingCompletedEvent(string sFileName, DalvoniaErrorCodes enumResultErrorCode, bool bIsBlocklevel = false)
        {

            if (enumResultErrorCode == DalvoniaErrorCodes.ERR_OK)
            {
                if (oSettings._DalvoniaCESConfig.CESEnabled)
                {
                    // This return also skips the upload start and the skipped-list cleanup further
                    // down, so an aborted run leaves those untouched.
                    if (bBackupManagerAborted)
                        return;
                    if (bIsBlocklevel)
                    {
                        // Block-level files start a dedup check before this handler waits on the
                        // bulk-processing event below.
                        vStartOnlineManagerCheckDeDupThread();
                    }

                    // WaitOne with no timeout blocks this handler thread until the event is set,
                    // so the list entry is removed only after bulk processing has let go.
                    m_backupList.eventWaitForBulkProcessing.WaitOne();
                    m_backupList.RemoveEntry(new FileInfo(sFileName));

                    CSEFile csFile;
                    if (CoreStaticMembers.oVersioningManager != null)
                    {                        
                        // Reads the online metadata for the file. A null result skips the
                        // versioning entry and the success log, but the upload counter below still
                        // goes up.
                        csFile = Dalvonia.CommonTypes.CoreStaticMembers.oCSHandler.oGetOnlineInfoForCSEFile(sFileName);
                        if (csFile != null)
                        {
                            // FileModifcationDate holds a Windows FILETIME value, which
                            // FromFileTimeUtc turns into a UTC DateTime.
                            CoreStaticMembers.oVersioningManager.AddItem(csFile.sOriginalFilePath, DateTime.FromFileTimeUtc(csFile.OnlineFile.FileModifcationDate), csFile.OnlineFile.FileSize, csFile.OnlineFile.FileFlags);
                            CoreStaticMembers.ologger.LogToFile(" CES Succeded :" + csFile.sOriginalFilePath + "   ErrorCode : " + enumResultErrorCode.ToString(), LogActionStatus.Success, LogActionType.FileAdd);
                        }
                    }
                    else
                    {
                        // Only logged. The file has already been removed from m_backupList and
                        // still counts as uploaded.
                        CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");
                    }

                    nUploadedCountPerBackupRun += 1;
                    // Prevents division by zero when nothing was populated in this run.
                    if (oFilesPopulator.nPopulatedCount > 0)
                    {
                        // Percentage of populated files uploaded so far. For example, 50 uploaded
                        // of 200 populated gives 25.0.
                        dTotalProgress = (((double)nUploadedCountPerBackupRun / (double)oFilesPopulator.nPopulatedCount) * 100);
                        // Both counters go back to zero only when the ratio is exactly 100, so the
                        // next run starts counting fresh.
                        if (dTotalProgress == 100)
                        {
                            nUploadedCountPerBackupRun = 0;
                            oFilesPopulator.nPopulatedCount = 0;
                        }                        
                    }
                }

                // Does not depend on the CES setting. Any successful copy can start the upload
                // thread while this flag is set.
                if (bShouldStartOMForUpload)
                {                    
                    CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE ... _ICompressorBackupPlugin_FileProcessingCompletedEvent", LogActionStatus.Success, LogActionType.Error);
                    vStartOnlineManagerUploadThread();
                }

                

                CoreStaticMembers.ologger.LogToFile("Copy Succeded : " + sFileName, LogActionStatus.Success, LogActionType.FileAdd);

                // Keys are lower-cased, so "C:\A.txt" and "c:\a.txt" map to one entry. A file that
                // succeeds after an earlier failure is removed here.
                lock (DicSkippedFiles)
                {
                    if (DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        DicSkippedFiles.Remove(sFileName.ToLower());
                    }
                }
            }
            else
            {
                lock (DicSkippedFiles)
                {
                    // Only the first failure for a path is recorded. Repeated failures for the
                    // same file add nothing.
                    if (!DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        // A file that still exists is queued again as NotProcessed with reason
                        // FailedCopy. A file that has vanished is dropped from the backup list
                        // instead.
                        if (File.Exists(sFileName))
                        {
                            BackupItem boItem = new BackupItem(new FileInfo(sFileName), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(sFileName.ToLower(), new SkippedItems(boItem, PendingReason.FailedCopy));
                            m_backupList.AddEntry(boItem.fsiFile, false, PendingReason.FailedCopy);
                        }
                        else
                        {
                            m_backupList.RemoveEntry(new FileInfo(sFileName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes compressor errors straight on to the manager's own error event.
        /// </summary>
        private void _ICompressorBackupPlugin_BakupPluginErrorOcurredEvent(DalvoniaErrorCodes enumErrorCode, string sErrorMessage)
        {
            BackupManagerErrorOcurredEvent(enumErrorCode, sErrorMessage);
        }
        /// <summary>
        /// Speed reports from the hash generator are ignored.
        /// </summary>
        private void _IHashGeneratorPlugin_ReportedSpeedEvent(double dSpeed)
        {

        }

        /// <summary>
        /// Turns a hash-generator progress report into a single-file progress event in the Compress
        /// state. dWholePercentage is not passed on. The hash completion handler also calls this to
        /// report files whose hashing is skipped.
        /// </summary>
        private void _IHashGeneratorPlugin_ReportedProgressEvent(string sFileName, double dPercentage,double dWholePercentage)
        {
            BackupProgressInfo oBackupProgress = new BackupProgressInfo();
            oBackupProgress.sFullFileName = sFileName;
            oBackupProgress.sFileName = Path.GetFileName(oBackupProgress.sFullFileName);
            oBackupProgress.enumProgressState = BackupProgressState.Compress; ;
            oBackupProgress.dFileProgressPercentage = dPercentage;
            oBackupProgress.nFilesCount = 1;
            
            BackupManagerProgressEvent.Invoke(oBackupProgress);
        }

        /// <summary>
        /// Runs when the hash generator finishes a file. It decides whether a new metadata file is
        /// needed in DeDupTemp, starts the online dedup check at set points, and on failure frees a
        /// DeDupTemp slot and records the file as skipped.
        /// </summary>
        private void _IHashGeneratorPlugin_FileProcessingCompletedEvent(string sFileName, DalvoniaErrorCodes enumResultErrorCode, bool bisBlocklevel = false)
        {
            if (enumResultErrorCode == DalvoniaErrorCodes.ERR_OK)
            {

                #region Comparing GUIDz
                // All three names share one base: the hash of the full path string, then the
                // file's own extension. For "C:\d\a.docx" they are "<hash>.docx.gsxml" in
                // DeDupTemp, the same name in the backup cache, and "<hash>.docx._gsxml" in the
                // cache for the pending copy.
                string sGSXML = System.IO.Path.Combine(CoreStaticMembers.oSettings.DeDupTempFolderPath, HashGenerator.sComputeHashForString(sFileName) + Path.GetExtension(sFileName) + ".gsxml");
                string sGSXML2 = System.IO.Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, HashGenerator.sComputeHashForString(sFileName) + Path.GetExtension(sFileName) + ".gsxml");
                string sShadowGSXML2 = System.IO.Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, HashGenerator.sComputeHashForString(sFileName) + Path.GetExtension(sFileName) + "._gsxml");

                bool bRegenerateHash = false;
                // Order of checks: no metadata anywhere means regenerate. A DeDupTemp copy is
                // reused unless its stored hash differs. A finished cache copy is always discarded
                // and regenerated. A pending cache copy is promoted when it matches and discarded
                // when it does not.
                if (!File.Exists(sGSXML) && !File.Exists(sGSXML2) && !File.Exists(sShadowGSXML2))
                {
                    bRegenerateHash = true;
                }
                else if (File.Exists(sGSXML))
                {
                    if (!bCompareFilesHashes(sGSXML, _IHashGeneratorPlugin.Hash))
                    {
                        bRegenerateHash = true;
                    }
                }
                else if (File.Exists(sGSXML2))
                {
                    try
                    {
                        File.Delete(sGSXML2);
                        // Removing the ".gsxml" suffix gives the cached data file that belongs to
                        // this metadata, so the data file goes away together with its metadata.
                        File.Delete(sGSXML2.Replace(".gsxml", ""));
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is only logged. A new hash is still generated into
                        // DeDupTemp.
                        CoreStaticMembers.ologger.LogToFile("Connot Delete the file on BackupChache: " + sFileName +" or its gsxml", LogActionStatus.Success, LogActionType.FileAdd);
                    }
                    
                    bRegenerateHash = true;
                }
                else if (File.Exists(sShadowGSXML2))
                {
                    if (!bCompareFilesHashes(sShadowGSXML2, _IHashGeneratorPlugin.Hash))
                    {
                        try
                        {
                            File.Delete(sShadowGSXML2);
                            File.Delete(sShadowGSXML2.Replace("._gsxml", ""));
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("Connot Delete the file on BackupChache: " + sFileName + " or its _gsxml", LogActionStatus.Success, LogActionType.FileAdd);
                        }
                        bRegenerateHash = true;
                    }
                    else
                    {
                        // Promotes the matching pending metadata in place. "<hash>.docx._gsxml"
                        // becomes "<hash>.docx.gsxml", and no new hash is generated.
                        File.Move(sShadowGSXML2, sShadowGSXML2.Replace("._gsxml", "") + ".gsxml");
                    }
                }

                if (bRegenerateHash)
                {
                    // Defaults to false when no cold-storage validator is set. The validator's
                    // answer is then passed through Settings.ValidateColdStorageitem before use.
                    bool validColdStorageItem = false;
                    lock (_coldStorageLock)
                    {
                        if (_ColdStorageVal != null)
                        {
                            validColdStorageItem = _ColdStorageVal.IsColdStorageFile(sFileName);
                            validColdStorageItem = Settings.ValidateColdStorageitem(validColdStorageItem);
                        }
                    }
                    // The new metadata is always written to the DeDupTemp path, even when the
                    // stale copy was found in the backup cache.
                    _IHashGeneratorPlugin.bGenerateMetaDataFile(sGSXML, false, "", validColdStorageItem);
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Skipping Gnenerate Hash for the file: " + sFileName + "since its gsxml exists in DeDupTemp", LogActionStatus.Success, LogActionType.FileAdd);
                    // Sends a progress event for the file without hashing it again.
                    _IHashGeneratorPlugin_ReportedProgressEvent(sFileName, 1, 100);
                }

                #endregion

                // nFirstTime goes up on every successful hash, so it equals 1 only for the first
                // file handled, and that file triggers the first dedup check.
                Interlocked.Increment(ref nFirstTime);
                // Otherwise a check starts whenever nConsumedFilesCount is a positive multiple of
                // 2000, for example at 2000 or 4000 but not at 0, or when bRunCheckDeDupNow has
                // been set.
                if (((nConsumedFilesCount % 2000) == 0 && nConsumedFilesCount > 0) || nFirstTime == 1 || bRunCheckDeDupNow)
                {
                    vStartOnlineManagerCheckDeDupThread();
                    // Cleared right after the thread start, so one request leads to one extra
                    // check.
                    bRunCheckDeDupNow = false;
                }


                lock (DicSkippedFiles)
                {
                    if (DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        DicSkippedFiles.Remove(sFileName.ToLower());
                    }
                }
            }
            else
            {

                lock (DicSkippedFiles)
                {
                    try
                    {
                        // A failed hash produces no metadata, so one DeDupTemp slot is given back
                        // here. If the semaphore is already at its maximum, SemaphoreFullException
                        // is thrown and ignored.
                        oDeDupTempLimitSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    {
                    }

                    if (!DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        CoreStaticMembers.ologger.LogToFile(" try Adding to SkipList File ::: " + sFileName, LogActionStatus.Success, LogActionType.FileAdd);
                        // An existing file is queued again with reason FailedCopy, the same way as
                        // in the compressor failure path. A missing file is taken off the backup
                        // list.
                        if (File.Exists(sFileName))
                        {
                            BackupItem boItem = new BackupItem(new FileInfo(sFileName), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(sFileName.ToLower(), new SkippedItems(boItem, PendingReason.FailedCopy));
                            m_backupList.AddEntry(boItem.fsiFile, false, PendingReason.FailedCopy);
                            CoreStaticMembers.ologger.LogToFile(" Sucess Adding to SkipList File ::: " + sFileName, LogActionStatus.Success, LogActionType.FileAdd);
                        }
                        else
                        {
                            m_backupList.RemoveEntry(new FileInfo(sFileName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True while any file remains in the skipped dictionary, that is, while some failure has
        /// not been followed by a success.
        /// </summary>
        public bool IsAnyItemFailed()
        {
            return DicSkippedFiles.Count > 0;
        }

        private void oGlobalDeDupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Sets the thread to the invariant culture for the work below.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            // On abort it returns before the timer is disabled, so the timer keeps firing.
            if (bBackupManagerAborted)
                return;
            // The timer is turned off while the handler runs so that ticks do not overlap, and it
            // is turned back on at the end.
            oGlobalDeDupTimer.Enabled = false;
            DirectoryInfo dinfo = new DirectoryInfo(CoreStaticMembers.oSettings.DeDupTempFolderPath);
            FileInfo[] finfos = dinfo.GetFiles("*.gsxml");
            // A dedup check starts only after a queue-complete or manager-complete signal and only
            // if DeDupTemp still holds ".gsxml" files. Both flags are then cleared, so the next
            // check needs a new signal.
            if (bDedupQueCompleteRecieved || bBackupManagerCompleted)
            {
                if (finfos.Length > 0)
                {
                    bDedupQueCompleteRecieved = false;
                    bBackupManagerCompleted = false;
                    vStartOnlineManagerCheckDeDupThread();
                }
            }
            oGlobalDeDupTimer.Enabled = true;
        }

        /// <summary>
        /// Takes all deletions collected by the watcher and sends them to the purge thread.
        /// </summary>
        private void oDeleteTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            List<DeletedFile> lstTemp;
            lock (lstWatcherDeletedFiles)
            {
                // The list is copied and cleared under the lock, so the watcher can keep adding
                // while the purge runs on the copy.
                lstTemp = new List<DeletedFile>(lstWatcherDeletedFiles);
                lstWatcherDeletedFiles.Clear();
            }
            // When bShouldStartOMForPurge is false, the copy is dropped, because the shared list
            // has already been cleared.
            if (lstTemp.Count > 0 && bShouldStartOMForPurge)
            {
                vStartOnlineManagerPurgeThread(lstTemp);
            }
        }

        /// <summary>
        /// Gets renaming events that are ready to be processed and removes them from the list of renames.
        /// Renames on excluded locations are held back until their first rename is at least 10 minutes old.
        /// </summary>
        private List<RenamedPath> GetRenamedPaths() {
            List<RenamedPath> renamedPaths = new List<RenamedPath>();
            List<ulong> oldKeys = new List<ulong>();

            // The rename timer already holds this lock. Monitor locks can be taken again by the
            // same thread, so this nested lock does not block.
            lock (_lstWatcherRenamedFiles)
            {
                foreach (RenameObject renameObj in _lstWatcherRenamedFiles.Values)
                {
                    bool found = false;
                    foreach (string path in _renameAutoExclude)
                    {
                        // A case-insensitive compare of the first path.Length characters only. The
                        // entry "C:\Temp" matches "c:\temp\x.txt" and also "C:\Temporary\y.txt".
                        if (String.Compare(path, 0, renameObj.renamedPath.sNewFilePath, 0, path.Length, true) == 0)
                        {
                            found = true;
                            break;
                        }
                    }
                    // Paths outside the excluded locations are released at once. Matching ones
                    // wait until SecondsSinceFirstRename reaches 600, which is ten minutes.
                    if (!found || renameObj.SecondsSinceFirstRename >= 600)
                    {
                        renamedPaths.Add(renameObj.renamedPath);
                        // The dictionary key is computed again as the hash of the new path. Only
                        // entries stored under that key are removed.
                        oldKeys.Add(HashGenerator.sComputeHashForString(renameObj.renamedPath.sNewFilePath));
                    }
                }

                // Keys are removed after the loop because changing the dictionary while
                // enumerating its Values would throw InvalidOperationException.
                foreach (ulong key in oldKeys)
                {
                    _lstWatcherRenamedFiles.Remove(key);
                }
            }

            return renamedPaths;
        }

        /// <summary>
        /// Gets the renames that are ready and hands them to vCallOnlineRename. The timer is off
        /// while this runs.
        /// </summary>
        private void oRenameTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            oOnlineRenameTimer.Enabled = false;
            List<RenamedPath> lstTemp;
            lock (_lstWatcherRenamedFiles)
            {
                lstTemp = GetRenamedPaths();             
            }
            // GetRenamedPaths has already removed these entries, so if renaming is not allowed
            // they are dropped.
            if (lstTemp.Count > 0 && bShouldStartOMForRename)
            {
                vCallOnlineRename(lstTemp);
            }
            oOnlineRenameTimer.Enabled = true;
        }

        /// <summary>
        /// Checks on each tick whether a settings archive upload is due, and starts it on its own
        /// thread.
        /// </summary>
        private void OnCheckUploadArchive(object sender, ElapsedEventArgs e) {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            Settings settings = Settings.GetInstance();
            // The archive config is read again on each tick, so a lastArchiveUploadDate written
            // elsewhere is picked up.
            settings.LoadArchiveConfig();
            TimeSpan ts = DateTime.Now - settings.archiveConfig.lastArchiveUploadDate;
            int dayspan = 7;
            try
            {
                // The span in days comes from the settings file. If the read or the conversion
                // throws, 7 days is used.
                dayspan = Convert.ToInt32(settings.GetValue("AppConfig:ArchiveSpanInDays", Settings.SettingsType.SETTINGS_TYPE_FILE));
            } catch (Exception ex)
            {
                dayspan = 7;
            }

            // Example: with a span of 7, a last upload 8.5 days ago starts an upload, and one 6
            // days ago does not.
            if (ts.TotalDays >= dayspan)
            {
                // Only one archive thread runs at a time. A tick while it is still alive does
                // nothing.
                if (_uploadArchiveThread == null || !_uploadArchiveThread.IsAlive)
                {
                    CoreStaticMembers.ologger.LogToFile("Days since last backup archive successfully uploaded: " + ts.TotalDays);
                    _uploadArchiveThread = new Thread(UploadArchive);
                    _uploadArchiveThread.Start();
                }         
            }
        }

        /// <summary>
        /// Runs on the archive thread. A new BackupDataArchiveManager is created for each run and
        /// kept in _backupArchiveManager.
        /// </summary>
        private void UploadArchive()
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("Start archiving backup settings and upload");
            _backupArchiveManager = new BackupDataArchiveManager();
            _backupArchiveManager.ArchiveBackupData();
        }

        /// <summary>
        /// Handles files the online dedup check reported back. filesName, errorCode, sArrFilesGUIDz
        /// and sArrFilesIDzFromServer are parallel arrays indexed by d. Files whose usage file is
        /// not backed up are compressed into the backup cache, and their pending metadata is
        /// finalized. Each file then waits while the cache is full.
        /// </summary>
        private void oCheckDeDupOnlineHandler_DeDuplicationFailedEvent(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz,string[] sArrFilesIDzFromServer, bool bIsRecovery = false)
        {
            #region Solve issue with Big Files VSS in State Usage File Not Found Remotely from server
            List<string> vssExts = oSettings.GetForcedVSSExts();
            List<string> blExts = oSettings.GetForcedBlockLevelExts();

            bool forceVss = false;
            string sGSXML = string.Empty;
            // Each file is handled in its own try/finally, so a failure on one file does not stop
            // the others, and every file frees one DeDupTemp slot.
            for (int d = 0; d < filesName.Length; d++)
            {
                try
                {
                    // Repeats the same file while bBackupManagerResumed is set and processing
                    // returned forceVss as true.
                    do
                    {
                        // Blocks here while the backup is paused.
                        mrePauseEvent.WaitOne();
                        
                        CoreStaticMembers.ologger.LogToFile("File Not Found Remotely :" + filesName[d] + "   ErrorCode : " + errorCode[d], LogActionStatus.Success, LogActionType.FileAdd);
                        // Other error codes are only logged for this file.
                        if (errorCode[d] == DalvoniaErrorCodes.ERR_SERVER_PROTOCOL_DECODE_BACKUP_USAGE_FILE_NOT_BACKUPED)
                        {
                            string sOldDeDupFileName = sDecodeFrom64(filesName[d]);
                            string sNewGSXMLFileName = sDecodeFrom64(sArrFilesGUIDz[d]);

                            // Pending metadata is the decoded GUID name plus "._GSxml". sGSXML2 is
                            // its final name in the cache. "D:\c\abc.docx._GSxml" gives
                            // "<cache>\abc.docx.gsxml", because GetFileNameWithoutExtension drops
                            // only "._GSxml".
                            sGSXML = sDecodeFrom64(sArrFilesGUIDz[d]) + "._GSxml";

                            string sGSXML2 = System.IO.Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath,
                                           Path.GetFileNameWithoutExtension(sGSXML) + ".gsxml");

                            forceVss = false;

                            // The comparison is case-sensitive. Thumbnails are not compressed.
                            // They are only moved from the temp folder into the cache.
                            if (Path.GetExtension(sNewGSXMLFileName) != ".sgsthumb")
                            {
                                // The conditional operator binds more loosely than "+", so in
                                // recovery the decoded name is used without any suffix. Otherwise
                                // the name is hash plus extension plus ".gsxml", as in the hash
                                // handler.
                                if (!System.IO.File.Exists(System.IO.Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, bIsRecovery ? sOldDeDupFileName : HashGenerator.sComputeHashForString(sOldDeDupFileName) + Path.GetExtension(sOldDeDupFileName) + ".gsxml")))
                                {
                                    bool bEnableVSSForFile = false;
                                    FileInfo fInfo = new FileInfo(sOldDeDupFileName);
                                    string sFileExt = fInfo.Extension.ToLower();
                                    bEnableVSSForFile = (EnableVSSForFile(sOldDeDupFileName) == VSSError.ForceVSS);

                                    // The drive list is loaded on demand and polled every 200 ms.
                                    // The wait also ends if enumeration stops without the list
                                    // being loaded.
                                    if (!LocalDrivesEnumHandler.IsListLoaded)
                                    {
                                        LocalDrivesEnumHandler.LoadLocalDrivesList();
                                        while (!LocalDrivesEnumHandler.IsListLoaded && LocalDrivesEnumHandler.IsEnumerating)
                                        {
                                            Thread.Sleep(200);
                                        }
                                    }

                                    // VSS is turned off for files on drives that are not local.
                                    if (bEnableVSSForFile && !LocalDrivesEnumHandler.IsDriveLocal(fInfo.FullName))
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Drive is not VSS supported, no VSS snapshot will be generated: " + fInfo.FullName);
                                        bEnableVSSForFile = false;
                                    }

                                    bool removeFromBlExts = false;
                                    if (!string.IsNullOrEmpty(sFileExt))
                                    {
                                        // A file with a forced block-level extension that is
                                        // larger than MinBlSize sets removeFromBlExts. With CES
                                        // enabled, such files are not compressed here.
                                        if (blExts.Contains(sFileExt))
                                        {
                                            FileInfo info = new FileInfo(sOldDeDupFileName);
                                            if (info == null || info.Length > MinBlSize)
                                            {
                                                removeFromBlExts = true;
                                            }
                                            else
                                            {
                                                removeFromBlExts = false;
                                            }
                                        }
                                    }                                    

                                    if (bEnableVSSForFile)
                                    {
                                        try
                                        {
                                            #region Solve issue with Big Files VSS in State Usage File Not Found Remotely from server VSS

                                            // Without CES, the snapshot path is used when VSS
                                            // supplies one, and the server ID is passed as null.
                                            // Without a snapshot, the live file is compressed.
                                            if (!oSettings._DalvoniaCESConfig.CESEnabled)
                                            {
                                                string snapShot = null;
                                                lock (VssInstanceLock)
                                                {
                                                    // One VSS manager is created lazily and shared.
                                                    // VssInstanceLock makes sure only one thread creates
                                                    // it and asks it for a snapshot path at a time.
                                                    if (_VSSManager == null)
                                                    {
                                                        _VSSManager = VSSSnapshotManager.GetInstance();
                                                        _VSSManager.SetLog(CoreStaticMembers.ologger);
                                                    }
                                                    _VSSManager.GetVssVolumePath(sOldDeDupFileName, ref snapShot);
                                                }

                                                if (string.IsNullOrEmpty(snapShot))
                                                {
                                                    _ICompressorBackupPlugin.vProcessFile(fInfo, Path.GetFileNameWithoutExtension(sNewGSXMLFileName), false, out forceVss, _ColdStorageVal, false, sArrFilesIDzFromServer[d]);
                                                }
                                                else
                                                {
                                                    _ICompressorBackupPlugin.vProcessFile(sOldDeDupFileName, snapShot, Path.GetFileNameWithoutExtension(sNewGSXMLFileName), false, out forceVss, _ColdStorageVal, false, null);
                                                }
                                            }
                                            else if (!removeFromBlExts)
                                            {
                                                string snapShot = null;
                                                lock (VssInstanceLock)
                                                {
                                                    if (_VSSManager == null)
                                                    {
                                                        _VSSManager = VSSSnapshotManager.GetInstance();
                                                        _VSSManager.SetLog(CoreStaticMembers.ologger);
                                                    }
                                                    _VSSManager.GetVssVolumePath(sOldDeDupFileName, ref snapShot);
                                                }

                                                if (string.IsNullOrEmpty(snapShot))
                                                {
                                                    _ICompressorBackupPlugin.vProcessFile(fInfo, Path.GetFileNameWithoutExtension(sNewGSXMLFileName), false, out forceVss, _ColdStorageVal, false, sArrFilesIDzFromServer[d]);
                                                }
                                                else
                                                {
                                                    _ICompressorBackupPlugin.sProcessVSSFileForCES(sOldDeDupFileName, snapShot, Path.GetFileNameWithoutExtension(sNewGSXMLFileName), false, out forceVss, _ColdStorageVal, false, null);
                                                }
                                            }
                                            #endregion
                                        }
                                        catch (Exception vssEx)
                                        {
                                            // VSS failures are logged and the file continues, with
                                            // forceVss left at whatever value it had.
                                            CoreStaticMembers.ologger.LogToFile("Failed to copy/compress File from VSS path", LogActionStatus.Success, LogActionType.Error);
                                            CoreStaticMembers.ologger.LogToFile("Exception: " + vssEx.Message, LogActionStatus.Success, LogActionType.Error);
                                        }
                                    }
                                    else if (!oSettings._DalvoniaCESConfig.CESEnabled)
                                    {
                                        _ICompressorBackupPlugin.vProcessFile(fInfo, Path.GetFileNameWithoutExtension(sNewGSXMLFileName), false, out forceVss, _ColdStorageVal, false, sArrFilesIDzFromServer[d]);
                                    }
                                    else if (!removeFromBlExts)
                                    {
                                        _ICompressorBackupPlugin.vProcessFile(fInfo, Path.GetFileNameWithoutExtension(sNewGSXMLFileName), false, out forceVss, _ColdStorageVal, false, sArrFilesIDzFromServer[d]);
                                    }
                                }
                                else
                                {
                                    // Cached metadata for the source already exists, so the
                                    // pending copy is deleted, and any error from the delete is
                                    // ignored.
                                    CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping Moving the _GSXML to gsxml for the file : " + sGSXML, LogActionStatus.Success, LogActionType.FileAdd);
                                    try
                                    {
                                        File.Delete(sGSXML);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            else
                            {
                                string sOldThumbFileName = Path.Combine(CoreStaticMembers.oSettings.TempFolderPath,
                                                                         Path.GetFileNameWithoutExtension(sNewGSXMLFileName) + ".Sgsthumb");

                                string sNewThumbFileName = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath,
                                                                         Path.GetFileNameWithoutExtension(sNewGSXMLFileName) + ".sgsthumb");

                                // An existing thumbnail in the cache is kept. A missing source
                                // makes File.Move throw, and the outer catch deals with that.
                                if (!File.Exists(sNewThumbFileName))
                                {
                                    File.Move(sOldThumbFileName, sNewThumbFileName);
                                }
                            }

                            // Reached unless processing asked to force VSS. The cache count goes
                            // up, the metadata is finalized, and then the loop waits on the cache
                            // limit.
                            if (!forceVss)
                            {
                                try
                                {
                                    System.Threading.Interlocked.Increment(ref nBackupCacheFilesCount);
                                }
                                catch
                                {
                                }

                                // With CES, the server ID is recorded and both the pending and
                                // finished metadata are deleted, an error only logged. Without CES,
                                // the pending metadata becomes ".gsxml" only when the cached data
                                // file exists and no ".gsxml" is there yet. Otherwise it is
                                // discarded.
                                if (oSettings._DalvoniaCESConfig.CESEnabled)
                                {
                                    try
                                    {
                                        CoreStaticMembers.oCSHandler.vUpdateFileIDFromServer(sArrFilesIDzFromServer[d], sOldDeDupFileName);
                                        File.Delete(sGSXML);
                                        File.Delete(sGSXML.Replace("._GSxml", ".gsxml"));
                                    }
                                    catch (Exception e)
                                    {
                                        CoreStaticMembers.ologger.LogException("Failed recording the server file ID for the file : " + sOldDeDupFileName, e);
                                    }
                                }
                                else if (File.Exists(Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Path.GetFileNameWithoutExtension(sGSXML))))
                                {
                                    if (!File.Exists(sGSXML2))
                                    {
                                        File.Move(sGSXML, sGSXML2);
                                    }
                                    else
                                    {
                                        CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping Moving the _GSXML to gsxml for the file : " + sGSXML, LogActionStatus.Success, LogActionType.FileAdd);
                                        try
                                        {
                                            File.Delete(sGSXML);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        File.Delete(sGSXML);
                                    }
                                    catch
                                    {
                                    }
                                }

                                // The loop waits while the backup cache is full. Each pass waits
                                // up to 5 seconds for the cache-limit event, and the wait ends
                                // when the event is signaled or does not exist.
                                bool bLogMsg = true;
                                bool bLoopAgain = false;
                                while (bBackupCachelimitReached(false))
                                {
                                    if (bBackupManagerAborted)
                                        break;

                                    if (bLogMsg)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... waiting for empty the cache by Uploader ", LogActionStatus.Success, LogActionType.FileAdd);
                                        bLogMsg = false;
                                    }


                                    if (eventCahcelimitReached == null || eventCahcelimitReached.WaitOne(5 * 1000))
                                        break;

                                    // A dead or missing upload thread means nothing can empty the
                                    // cache, so this is treated as a hang.
                                    if (oUploadThread == null || !oUploadThread.IsAlive)
                                    {
                                        bLoopAgain = true;
                                        break;
                                    }

                                    if (oUploadOnlineHandler != null)
                                    {
                                        DateTime lastProgressUpdate = ((Upload)oUploadOnlineHandler).LastProgressUpdate;
                                        CoreStaticMembers.ologger.LogToFile("Upload last update: " + ((Upload)oUploadOnlineHandler).LastProgressUpdate.ToString());
                                        // Also treated as a hang: no upload progress for more than
                                        // 300 seconds, which is five minutes.
                                        if ((DateTime.Now - lastProgressUpdate).TotalSeconds > 300)
                                        {
                                            CoreStaticMembers.ologger.LogToFile("Upload handler seems to be not running");
                                            bLoopAgain = true;
                                            break;
                                        }
                                    }
                                    CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... continue check", LogActionStatus.Success, LogActionType.FileAdd);
                                }

                                // After CheckCache, if it is set, the exception is caught by this
                                // file's own catch block, which deletes the pending metadata.
                                // Handling then moves on to the next file.
                                if (bLoopAgain)
                                {
                                    if (CheckCache != null)
                                    {
                                        CheckCache();
                                    }
                                    throw new Exception("Backup Hang detected. Cache limit reached with no files to upload");
                                }
                            }
                        }
                        // Waits again if a pause came in during processing. On abort, the return
                        // skips the files that are left, but the finally block still frees this
                        // file's slot.
                        mrePauseEvent.WaitOne();
                        if (bBackupManagerAborted)
                            return;
                    }
                    while (bBackupManagerResumed && forceVss != false);
                }
                catch (Exception ex)
                {
                    // Deletes the pending metadata name that was last assigned, ignoring errors,
                    // so no stray "._GSxml" file stays behind.
                    if (sGSXML != string.Empty)
                    {
                        CoreStaticMembers.ologger.LogToFile("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent --- Skipping processing the _GSXML for the file : " + sGSXML + "  Ex.message :" + ex.Message, LogActionStatus.Success, LogActionType.FileAdd);
                        try
                        {
                            File.Delete(sGSXML);
                        }
                        catch
                        {
                        }
                    }
                }
                finally
                {
                    // Each handled file releases one DeDupTemp slot, a failed one too. A release
                    // beyond the semaphore's maximum throws SemaphoreFullException, which is
                    // ignored.
                    try
                    {
                        oDeDupTempLimitSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    {
                    }
                }
            }
            #endregion

        }

        /// <summary>
        /// Passes hash-generator errors on to the manager's error event.
        /// </summary>
        private void _IHashGeneratorPlugin_BakupPluginErrorOcurredEvent(DalvoniaErrorCodes enumErrorCode, string sErrorMessage)
        {
            BackupManagerErrorOcurredEvent(enumErrorCode, sErrorMessage);
        }

        /// <summary>
        /// The online handler's completion response is ignored.
        /// </summary>
        private void oUploadOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {

        }
    }
}

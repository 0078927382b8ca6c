/*
 * Moves files through the backup pipeline after upload and keeps a local hybrid copy of them. The
 * upload-complete handler decodes each result, updates the backup list, the version records, the
 * progress counters and the cache counters, and hands successful files to ApplyHybridBackup.
 * ApplyHybridBackup copies a file into the hybrid folder and records it in the hybrid database.
 * StartHybridReIndex scans every cached version record for files missing or outdated in that
 * folder, sorts them newest first and sends each through the same ApplyHybridBackup path. It
 * reports progress through ReindexProgress and can be stopped with AbortHybridReIndexing. Smaller
 * handlers pass on errors and progress, and helpers save and load the last backup time and read
 * the descriptor XML files.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Xml;
using GenieLog;
using Microsoft.Win32;
using System.Security.Principal;
using Dalvonia.DeltaManagers;
using Dalvonia.HybridBackup;
using System.Net.NetworkInformation;
using Dalvonia.CommonTypes;
using DalvoniaSharedLib;

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        /// <summary>
        /// Handles one batch of upload results; filesName and errorCode are paired by index, so
        /// errorCode must be at least as long as filesName. An abort seen mid-batch returns at once
        /// and leaves the rest of the batch unprocessed. Success removes the file from the pending
        /// list, records the version and updates the counters, then runs the hybrid copy and delta
        /// cleanup. Failure puts the file back in the pending list with a FailedUpload reason, or
        /// drops it if it no longer exists.
        /// </summary>
        private void oUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile(" ENTER oUploadOnlineHandler_UploadFilesCompleteEvent :", LogActionStatus.Success, LogActionType.HttpRequest);

            for (int i = 0; i < filesName.Length; i++)
            {
                if (bBackupManagerAborted)
                {
                    return;
                }

                // File names arrive Base64-encoded. The decoded path is the key used for the
                // backup list, the versioning records and the skip list.
                string fileName = sDecodeFrom64(filesName[i].sFileName);
                if (errorCode[i] == DalvoniaErrorCodes.SUCCESS)
                {
                    // Blocks until eventWaitForBulkProcessing is signalled, so the entry is not
                    // removed while that event is held reset.
                    m_backupList.eventWaitForBulkProcessing.WaitOne();
                    m_backupList.RemoveEntry(new FileInfo(fileName));
                    long flags = filesName[i].nFileFlags;
                    // Each flag is tested by masking its bit. For example, flags holding
                    // BlockLevel but not DeltaFile give isBlock true and IsDelta false, which is
                    // the case that triggers the residue cleanup further down.
                    bool isBlock = (flags & (int)FileFlags.FlagsNumbers.BlockLevel) == (int)FileFlags.FlagsNumbers.BlockLevel;
                    bool IsDelta = (flags & (int)FileFlags.FlagsNumbers.DeltaFile) == (int)FileFlags.FlagsNumbers.DeltaFile;
                    bool IsRsyncDelta = (flags & (int)FileFlags.FlagsNumbers.RSyncDelta) == (int)FileFlags.FlagsNumbers.RSyncDelta;
                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        // The version is recorded with the modification time converted from its
                        // UTC file time, plus the size and the raw flags, exactly as the upload
                        // reported them.
                        CoreStaticMembers.oVersioningManager.AddItem(fileName,
                            DateTime.FromFileTimeUtc(filesName[i].lModificationDate),
                            filesName[i].lFileSize, filesName[i].nFileFlags);
                        CoreStaticMembers.ologger.LogToFile(" Upload Succeded :" + fileName + "   ErrorCode : " + errorCode[i], LogActionStatus.Success, LogActionType.HttpRequest);
                    }
                    else
                        CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");

                    // Progress is uploaded files over populated files. For example, 3 of 4 gives
                    // 75. When the ratio reaches exactly 100, both counters go back to zero so
                    // that the next run starts fresh.
                    nUploadedCountPerBackupRun += 1;
                    if (oFilesPopulator.nPopulatedCount > 0)
                    {
                        dTotalProgress = (double)nUploadedCountPerBackupRun / (double)oFilesPopulator.nPopulatedCount;
                        dTotalProgress *= 100;

                        if (dTotalProgress == 100)
                        {
                            nUploadedCountPerBackupRun = 0;
                            oFilesPopulator.nPopulatedCount = 0;
                        }
                    }

                    try
                    {
                        // The cache size is only clamped back to zero if it has gone negative. The
                        // file count is decremented atomically because these counters are shared
                        // through Interlocked calls.
                        if (lBackupCacheSize < 0)
                        {
                            Interlocked.Exchange(ref lBackupCacheSize, 0);
                        }

                        Interlocked.Decrement(ref nBackupCacheFilesCount);
                    }
                    catch { }

                    _filesReportManager.AddFile(fileName, FilesReportHelper.FileState.Success, (FileFlags.FlagsNumbers)filesName[i].nFileFlags);

                    // When bBackupCachelimitReached(false) returns false, eventCahcelimitReached
                    // is set, which releases any thread waiting on it.
                    if (!bBackupCachelimitReached(false))
                    {
                        eventCahcelimitReached.Set();
                    }

                    if (Settings.GetInstance()._Configurations.EnbaleHybridBackup)
                    {
                        // isCached is true here, so ApplyHybridBackup copies from the upload's
                        // cache path and then deletes that cache file and its .GSXml companion.
                        ApplyHybridBackup(filesName[i], fileName, true);
                    }

                    // After a block-level file that is not itself a delta uploads successfully,
                    // its delta leftovers are removed. The rsync manager handles rsync deltas and
                    // the xdelta manager handles the rest.
                    if (isBlock && !IsDelta)
                    {
                        if (IsRsyncDelta)
                        {
                            RSyncManager syncman = new RSyncManager();
                            syncman.RemoveDeltaResidues(fileName, true);
                        }
                        else
                        {
                            // call the xdelta here
                            xDeltaManager.xdeltaManager xman = new xDeltaManager.xdeltaManager();
                            xman.RemoveDeltaResidues(fileName, true);
                        }
                        
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile(" Upload Failed :" + fileName + "   ErrorCode : " + errorCode[i], LogActionStatus.Success, LogActionType.HttpRequest);
                    
                    // When the versioning limit is reached, the descriptor files, named from the
                    // path hash plus the extension, are deleted and the file is queued for retry.
                    // A lower-cased path already listed gets the new entry in place of the old.
                    if (errorCode[i] == DalvoniaErrorCodes.VERSIONING_LIMIT_REACHED)
                    {
                        File.Delete(Path.Combine(CoreStaticMembers.oSettings.DeDupTempFolderPath,
                                                 HashGenerator.sComputeHashForString(fileName) + Path.GetExtension(fileName) + ".gsxml"));
                        File.Delete(Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath,
                                                 HashGenerator.sComputeHashForString(fileName) + Path.GetExtension(fileName) + ".gsxml"));
                        File.Delete(Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath,
                                                 HashGenerator.sComputeHashForString(fileName) + Path.GetExtension(fileName) + "._gsxml"));

                        BackupItem backupItem = new BackupItem(new FileInfo(fileName), BackupItemStatus.NotProcessed);
                        DicSkippedFiles[fileName.ToLower()] = new SkippedItems(backupItem, PendingReason.FailedUpload);
                        m_backupList.AddEntry(backupItem.fsiFile, false, PendingReason.FailedUpload);
                    }
                    else if(!DicSkippedFiles.ContainsKey(fileName.ToLower()))
                    {
                        // This branch runs only when the lower-cased path is not already in the
                        // skip list, so Add is never called for a key that is already present.
                        CoreStaticMembers.ologger.LogToFile(" try Adding to SkipList File ::: " + fileName, LogActionStatus.Success, LogActionType.HttpRequest);
                        if (File.Exists(fileName))
                        {
                            BackupItem itemBackup = new BackupItem(new FileInfo(fileName), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(fileName.ToLower(), new SkippedItems(itemBackup, PendingReason.FailedUpload));
                            m_backupList.AddEntry(itemBackup.fsiFile, false, PendingReason.FailedUpload);
                            CoreStaticMembers.ologger.LogToFile(" Sucess Adding to SkipList File ::: " + fileName, LogActionStatus.Success, LogActionType.HttpRequest);
                        }
                        else
                        {
                            // A failed file that no longer exists on disk is not retried; it is
                            // only taken out of the pending list.
                            m_backupList.RemoveEntry(new FileInfo(fileName));
                        }
                    }
                }
            }
            CoreStaticMembers.ologger.LogToFile(" EXIT oUploadOnlineHandler_UploadFilesCompleteEvent : ", LogActionStatus.Success, LogActionType.HttpRequest);
        }

        /// <summary>
        /// Returns true only when the source file still exists and both its UTC last-write time and
        /// its length match the backed-up record exactly. Any later edit means the local file is no
        /// longer the version that was backed up, so it is not copied into the repository.
        /// </summary>
        public bool ShouldFileBeReIndexedInHybrid(DalvoniaSharedLib.VersioningInfo backedUpInfo, string originalLocation)
        {
            if (File.Exists(originalLocation)) {
                var fi = new FileInfo(originalLocation);
                if (fi.LastWriteTimeUtc == backedUpInfo.m_ModDate && fi.Length == backedUpInfo.m_llSize) {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Percentages are taken against the run totals held in the fields, not against the
        /// totalFiles and totalSize parameters, which are only passed on to the event. Nothing is
        /// computed when no one has subscribed.
        /// </summary>
        private void ReindexProgress(long CountSoFar, long SizeSoFar, long totalFiles, long totalSize, bool force = false)
        {
            if (HybridReindexProgressEvent != null)
            {
                double sizedPercentage = (_totalReindexSize) > 0 ? ((double)SizeSoFar / (double)_totalReindexSize) * 100 : 0;
                double filesCountPercentage = (_totalReIndexCount) > 0 ? ((double)CountSoFar / (double)_totalReIndexCount) * 100 : 0;

                // Size counts for 80 percent of the progress and the file count for 20 percent.
                // For example, 50 percent of the size and 10 percent of the files give 40 + 2 =
                // 42.
                int progressInt = (int)(sizedPercentage * 0.8f + filesCountPercentage * 0.2f);

                // A run that has done some work but rounds down to 0, such as 0.4 percent, shows
                // 1. Any value above 100 is shown as 99.
                if (progressInt == 0 && (SizeSoFar > 0L || CountSoFar > 0))
                {
                    progressInt = 1;
                }
                else if (progressInt > 100)
                {
                    progressInt = 99;
                }

                // Reports are throttled to one every 500 ms. DateTime.MinValue marks a fresh run,
                // so the first report always goes out; so does a forced one (the final report).
                if (lastReIndexProgressSent + new TimeSpan(0, 0, 0, 0, 500) < DateTime.Now || lastReIndexProgressSent == DateTime.MinValue || force)
                {
                    // The event is raised asynchronously through the delegate's BeginInvoke, so a
                    // slow subscriber does not hold up the copy loop.
                    HybridReindexProgressEvent.BeginInvoke(progressInt, totalFiles, totalSize, null, null);
                    lastReIndexProgressSent = DateTime.Now;
                }
            }
        }

        private bool IsHybridReindexingAborted()
        {
            // WaitOne(0) tests the signal without blocking. When no re-index is running, the event
            // is null and this returns false.
            return AbortHybridReIndexEvent != null && AbortHybridReIndexEvent.WaitOne(0);
        }

        /// <summary>
        /// Has an effect only while StartHybridReIndex is running, since the event exists only
        /// between its creation and its reset to null in that method.
        /// </summary>
        public void AbortHybridReIndexing()
        {
            if (AbortHybridReIndexEvent != null)
                AbortHybridReIndexEvent.Set();
        }
        
        /// <summary>
        /// Runs the whole re-index synchronously on the calling thread. The started flag is read by
        /// ApplyHybridBackup's finally block to choose which abort condition applies, so it must be
        /// set before the copying starts and cleared afterwards.
        /// </summary>
        public void StartHybridReIndex()
        {
            CoreStaticMembers.ologger.LogToFile("Init Hybrid Re-Index");            
            // only set true when starting this process
            _bHybridReIndexStarted = true;
            // A fresh, unsignalled event is created for each run, so an abort from an earlier run
            // does not cancel this one.
            AbortHybridReIndexEvent = new ManualResetEvent(false);
            lastReIndexProgressSent = DateTime.MinValue;

            _totalReIndexCount = 0;
            _totalReindexSize = 0;
            _totalReindexSizeProcessed = 0;
            _totalReindexCountProcessed = 0;
            ReIndexHybridBackup();

            // After the run, the event and the flag are cleared, so AbortHybridReIndexing becomes
            // a no-op again.
            AbortHybridReIndexEvent = null;
            _bHybridReIndexStarted = false;
        }

        /// <summary>
        /// Method that will re - index the hybrid repository.
        /// this should run after every backup! because it will only process the new files that are not yet in the repository
        /// here I'm supposing that the backup cache DB has been commited. so stopping the backup will actually commit the cache so that i can read the last version here.. so lets stop the backup
        /// if there is one running.
        /// </summary>
        private void ReIndexHybridBackup()
        {
            // The outer try/finally sends a forced final progress report in every case. This
            // covers the early return, an abort, a break on space or limit, and an exception
            // caught by the inner catch.
            try
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("Begin Hybrid Re-Index");

                    InitializeHybridFiltersManager();

                    //Convert to bytes to compare it to the free space available on the hybrid drive
                    ulong limitSize = 0;
                    // The limit is stored in GB and converted to bytes. For example,
                    // HybridSizeinGB 5 gives 5 × 1,073,741,824 = 5,368,709,120 bytes. It stays 0
                    // when limiting is off, and then it is never used.
                    if (Settings.GetInstance()._Configurations.LimitHybridBackupSize)
                    {
                        var size = 1024 * 1024 * 1024ul;
                        limitSize = (ulong)Settings.GetInstance()._Configurations.HybridSizeinGB * size; 
                    }

                    CoreStaticMembers.ologger.LogToFile("Starting Cross-referencing backed up files with hybrid repo");

                    Stop(true, false);
                    ReindexProgress(0, 0, 0, 0);
                    var candidateFilesForHybridInDB = new List<DalvoniaSharedLib.VersioningInfo>();

                    // ok, here I'm supposing that one file, for one flag exists at a single file position.. this is not true, one file might have
                    //many files with different flags. this is why we should give the key to the versioning info so that we dont use it in the logic

                    foreach (var file in CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
                    {
                        var itemFullPathFromDB = file.Value.m_sItemFullPath;

                        #region ValidateFileToBackup

                        var Flag = (int)file.Value.m_flags;
                        var isDelta = false;

                        // A block-level record has the DeltaFile bit added before its repository
                        // path is looked up, and it is marked as a delta. The same adjustment is
                        // repeated in the copy loop so that both stages resolve the same path.
                        if ((Flag & (int)FileFlags.FlagsNumbers.BlockLevel) == (int)FileFlags.FlagsNumbers.BlockLevel)
                        {
                            Flag |= (int)FileFlags.FlagsNumbers.DeltaFile;
                            isDelta = true;
                        }

                        var hybridPath = GetHybridPath(itemFullPathFromDB, Flag);
                        
                        // won't put back-up files that are available in repo & up to date...
                        if (File.Exists(hybridPath))
                        {
                            var ignoreFile = false;
                            // A repository copy that is the same age as the backed-up version, or
                            // newer, is left alone. The times are compared in whole microseconds:
                            // a time set on a copy keeps no finer part here, the record keeps 100 ns.
                            if (File.GetLastWriteTimeUtc(hybridPath).Ticks / 10 >= file.Value.m_ModDate.Ticks / 10)
                            {
                                CoreStaticMembers.ologger.LogToFile(
                                    $"File: \"{file.Value.m_sItemFullPath}\" already exists in Hybrid Repository in \"{hybridPath}\". And the hybrid version's modification date is either the same or newer than the one backed up... [Skipping File]");
                                ignoreFile = true;
                            }

                            // A block-level record whose repository copy already exists is always
                            // skipped, whatever the dates are.
                            if (isDelta)
                            {
                                CoreStaticMembers.ologger.LogToFile(
                                    $"File: \"{file.Value.m_sItemFullPath}\" is a blockLevel file and the base file was found in the Hybrid repo at: \"{hybridPath}\"... [Skipping File]");
                                ignoreFile = true;
                            }

                            // A file already in the repository but older there is queued again
                            // only if the local file still matches the backed-up record.
                            if (!ignoreFile && ShouldFileBeReIndexedInHybrid(file.Value, itemFullPathFromDB))
                            {
                                candidateFilesForHybridInDB.Add(file.Value);
                                _totalReindexSize += file.Value.m_llSize;
                            }
                        }
                        else
                        {
                            if (isDelta)
                            {
                                // With no repository copy, a block-level record qualifies only if
                                // its xdelta base file exists. Any other record qualifies only if
                                // the local file is unchanged since backup.
                                var basePath = xDeltaManager.xdeltaManager.GetBaseFilePath(itemFullPathFromDB);
                                if (File.Exists(basePath))
                                {
                                    candidateFilesForHybridInDB.Add(file.Value);
                                    _totalReindexSize += file.Value.m_llSize;
                                }
                            }
                            else if (ShouldFileBeReIndexedInHybrid(file.Value, itemFullPathFromDB))
                            {
                                candidateFilesForHybridInDB.Add(file.Value);
                                _totalReindexSize += file.Value.m_llSize;
                            }
                        }

                        #endregion
                    }
                    //move last files to hybrid first!
                    candidateFilesForHybridInDB.Sort(new DalvoniaSharedLib.VersioningInfo.CompareFilesByModDateDescending());

                    // The folder size is measured once here. The loop then keeps it up to date by
                    // adding the size of each copied file, rather than measuring the folder again.
                    var hybridFolderSize = GetHybridFolderSize();
                    CoreStaticMembers.ologger.LogToFile("Current Hybrid Folder Size: " + hybridFolderSize + " bytes");
                    CoreStaticMembers.ologger.LogToFile("Hybrid Limit Size: " + limitSize + " bytes");

                    // The candidates are already sorted newest first. If free space or the size
                    // limit stops the loop, the most recently modified versions are the ones that
                    // made it into the repository.
                    _totalReIndexCount = candidateFilesForHybridInDB.Count;
                    CoreStaticMembers.ologger.LogToFile("Cross-referencing backed up files with hybrid repo completed");

                    CoreStaticMembers.ologger.LogToFile("Begin copying non-referenced files");

                    // With nothing to copy, a forced 100 percent report is sent before returning;
                    // the finally block sends the same report again.
                    if (candidateFilesForHybridInDB.Count == 0)
                    {
                        CoreStaticMembers.ologger.LogToFile("Hybrid index is up to date, no files to move to repository --- Aborting");
                        ReindexProgress(_totalReIndexCount, _totalReindexSize, _totalReIndexCount, _totalReindexSize, true);
                        return;
                    }

                    foreach (var fileToMoveToHybrid in candidateFilesForHybridInDB)
                    {
                        #region CopyHybridFiles

                        // An abort stops the copying before the next file.
                        if (IsHybridReindexingAborted())
                            break;
                        try
                        {
                            var freeSpace = GetHybridDriveFreeSpace();
                            // Too little free space on the hybrid drive ends the whole loop,
                            // because no later file can be copied either.
                            var minimumSpaceRequired = 50 * 1024 * 1024ul; //50MB
                            if (freeSpace <= minimumSpaceRequired) {
                                CoreStaticMembers.ologger.LogError("Not enough space to re-index hybrid files");
                                break;
                            }
                            // Going over the configured limit skips only this file, and a smaller
                            // one later may still fit. For example, with 9.9 GB used and a 10 GB
                            // limit, a 200 MB file is skipped but a 50 MB file is copied. Skipped
                            // files are not added to the processed count.
                            if (Settings.GetInstance()._Configurations.LimitHybridBackupSize)
                            {
                                var newSize = hybridFolderSize + (ulong)fileToMoveToHybrid.m_llSize;
                                if (newSize >= limitSize)
                                {
                                    CoreStaticMembers.ologger.LogToFile(string.Format("File Size: " + fileToMoveToHybrid.m_llSize));
                                    CoreStaticMembers.ologger.LogToFile(string.Format("Current Size: " + hybridFolderSize));
                                    CoreStaticMembers.ologger.LogToFile(string.Format("New Size after file copy: " + newSize));
                                    CoreStaticMembers.ologger.LogToFile("File too big to move to hybrid: " + fileToMoveToHybrid.m_sItemFullPath);
                                    continue;
                                }
                            }

                            var Flag = (int)fileToMoveToHybrid.m_flags;
                            var isDelta = false;

                            if ((Flag & (int)FileFlags.FlagsNumbers.BlockLevel) == (int)FileFlags.FlagsNumbers.BlockLevel)
                            {
                                Flag |= (int)FileFlags.FlagsNumbers.DeltaFile;
                                isDelta = true;
                            }

                            // A record is built in the shape the upload handler receives. The name
                            // is Base64-encoded because ApplyHybridBackup decodes it, and the
                            // cache path stays empty because the copy is made with isCached false.
                            var UploadedFileInfo = new UploadedFileInfo()
                            {
                                lFileSize = fileToMoveToHybrid.m_llSize,
                                lModificationDate = fileToMoveToHybrid.m_ModDate.ToFileTimeUtc(),
                                nFileFlags = Flag,
                                sCachePath = "",
                                sFileGUID = "",
                                sFileName = sEncodeTo64(fileToMoveToHybrid.m_sItemFullPath)
                            };

                            // check if the base file is there to process this delta properly
                            var doHybridProcess = true;
                            var baseFilelocation = "";
                            if (isDelta)
                            {
                                // Without the xdelta base file, a block-level record cannot be
                                // copied. It is logged and skipped, but it still counts as
                                // processed.
                                var basePath =
                                    xDeltaManager.xdeltaManager.GetBaseFilePath(fileToMoveToHybrid.m_sItemFullPath);
                                if (File.Exists(basePath))
                                {
                                    baseFilelocation = basePath;
                                }
                                else
                                {
                                    CoreStaticMembers.ologger.LogError("Base file could not be found in cache");
                                    CoreStaticMembers.ologger.LogError("Original Path: " + fileToMoveToHybrid.m_sItemFullPath);
                                    CoreStaticMembers.ologger.LogError("Base Path: " + basePath);
                                    doHybridProcess = false;
                                }
                            }

                            if (doHybridProcess)
                            {
                                // Purging is turned off for re-indexing (purgeWhenNecessary
                                // false), and block-level records are copied from their base file.
                                var path = ApplyHybridBackup(UploadedFileInfo, fileToMoveToHybrid.m_sItemFullPath, false,
                                    isDelta, false, baseFilelocation);
                                if (!string.IsNullOrEmpty(path) && File.Exists(path) && Settings.GetInstance()._Configurations.LimitHybridBackupSize)
                                {
                                    // The returned path is the destination even when no copy
                                    // happened, so the size is added only when that file exists.
                                    // Once the running total passes the limit, the loop stops.
                                    hybridFolderSize += (ulong)new FileInfo(path).Length;
                                    if (hybridFolderSize > limitSize)
                                    {
                                        CoreStaticMembers.ologger.LogToFile(string.Format("Hybrid limit reached"));
                                        break;
                                    }
                                }
                            }

                             // _totalReindexSizeProcessed is passed as it stands and is not
                             // increased in this loop.
                             _totalReindexCountProcessed++;
                            ReindexProgress(_totalReindexCountProcessed, _totalReindexSizeProcessed, _totalReIndexCount, _totalReindexSize);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException($"Could not hybrid file: {fileToMoveToHybrid.m_sItemFullPath ?? ""}", ex);
                        }
                        
                        #endregion
                    }

                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException(ex.Message, ex);
                }
            }
            finally
            {
                // This report is forced, so the throttle in ReindexProgress cannot swallow it.
                ReindexProgress(_totalReIndexCount, _totalReindexSize, _totalReIndexCount, _totalReindexSize, true);
            }
        }

        /// <summary>
        /// Returns the repository path the file maps to, or an empty string if hybrid backup is
        /// off, the cache file is missing, the file is a thumbnail or a user rule excludes it. The
        /// path is returned even if the copy was skipped or failed, so callers check whether the
        /// file exists. With isCached true, the cache file and its .GSXml companion are deleted
        /// afterwards.
        /// </summary>
        public string ApplyHybridBackup(UploadedFileInfo info, string fullName, bool isCached, bool isCopyBLBase=false, bool purgeWhenNecessary = true, string BLCacheFileLocation = "")
        {
            var settings = Settings.GetInstance();
            //Only do hybrid if so configured
            var hybridFilePath = "";
            if (settings._Configurations.EnbaleHybridBackup)
            {
                // A cached upload needs its cache file to exist. An uncached call, as in
                // re-indexing, reads the original path instead.
                if (File.Exists(info.sCachePath) || !isCached)
                {
                    var hybridCreated = false;
                    // The repository folder is created when it is missing. hybridCreated is true
                    // only if the folder exists or was created without an exception.
                    if (!string.IsNullOrEmpty(settings._Configurations.HybridBackupFolder))
                    {
                        try
                        {
                            if (!Directory.Exists(settings._Configurations.HybridBackupFolder))
                            {
                                Directory.CreateDirectory(settings._Configurations.HybridBackupFolder);
                            }
                            hybridCreated = true;
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed creating hybrid repo.");
                            CoreStaticMembers.ologger.LogException("Reason: ", ex);
                            hybridCreated = false;
                        }
                    }
                    try
                    {
                        if (!string.IsNullOrEmpty(settings._Configurations.HybridBackupFolder) && hybridCreated)
                        {
                            // The hash text is parsed as a UInt64 when the record is inserted, so
                            // it must be an unsigned decimal number. If it is not, the parse
                            // throws and the inner catch logs it.
                            var hash = HashGenerator.sComputeHashForString(fullName).ToString();

                            var fileFlags = new FileFlags(info.nFileFlags);
                            var isSmallThumb = fileFlags.IsSmallThumb;
                            var isLargeThumb = fileFlags.IsLargeThumb;

                            // Small and large thumbnails are never copied into the repository. For
                            // them the path stays empty, but a cached copy is still deleted.
                            if (!isSmallThumb && !isLargeThumb)
                            {
                                //Get full path from file in the remote server
                                var onlineFilename = sDecodeFrom64(info.sFileName);
                                hybridFilePath = GetHybridPath(onlineFilename, info.nFileFlags);                                

                                ulong totalHybridSpaceNeeded = 0ul;
                                if (!_hybridFiltersManager.IsFileIncludedInHybrid(onlineFilename))
                                {
                                    CoreStaticMembers.ologger.LogToFile($"File: \"{onlineFilename}\" is excluded from hybrid backup due to user rules");
                                    return ""; //don't do a hybrid backup for this file
                                }
                                // The space needed is the size of the cache file for cached
                                // uploads, or of the original file otherwise. The database record
                                // always keeps this full size.
                                totalHybridSpaceNeeded = (ulong)(isCached ? new FileInfo(info.sCachePath).Length : new FileInfo(onlineFilename).Length);
                                // The path's one record keeps the whole size, not the difference below.
                                var recordFileSize = totalHybridSpaceNeeded;


                                //we need to delete the old file in hybrid. lets add it back to the free hybrid space

                                var isFileInHybrid = false;
                                if (File.Exists(hybridFilePath))
                                {
                                    // When the existing repository copy is larger than the new
                                    // file, overwriting it frees space, so the space check is
                                    // skipped. Otherwise only the growth is requested. For
                                    // example, a 10 MB file over a 4 MB copy asks for 6 MB.
                                    var hybridfileSize = (ulong)new FileInfo(hybridFilePath).Length;
                                    if (hybridfileSize > totalHybridSpaceNeeded)
                                    {
                                        isFileInHybrid = true;
                                    }
                                    else
                                    {
                                        totalHybridSpaceNeeded -= hybridfileSize;
                                    }
                                }


                                var hash64 = hash;

                                // Destinations longer than 260 characters, the classic Windows
                                // path limit, are logged and skipped.
                                if (!string.IsNullOrEmpty(hybridFilePath) && hybridFilePath.Length <= 260)
                                {
                                    var modificationTime = DateTime.FromFileTimeUtc(info.lModificationDate);
                                    try
                                    {
                                        if (isFileInHybrid || AllowFileHybridBackup(totalHybridSpaceNeeded, purgeWhenNecessary))
                                        {
                                            // Each flag becomes a bool by masking its bit; any
                                            // non-zero result is true.
                                            var compressed = Convert.ToBoolean(info.nFileFlags & ((int)FileFlags.FlagsNumbers.Compressed));
                                            var encrypted = Convert.ToBoolean(info.nFileFlags & ((int)FileFlags.FlagsNumbers.Encrypted));
                                            var blockLevel = Convert.ToBoolean(info.nFileFlags & ((int)FileFlags.FlagsNumbers.BlockLevel));
                                            var isDeltaBase = Convert.ToBoolean(info.nFileFlags & ((int)FileFlags.FlagsNumbers.DeltaFile)); 
                                            var isRsyncDelta = Convert.ToBoolean(info.nFileFlags & ((int)FileFlags.FlagsNumbers.RSyncDelta));
                                            CoreStaticMembers.ologger.LogToFile("\nHybrid File Info");
                                            CoreStaticMembers.ologger.LogToFile("######################################");
                                            CoreStaticMembers.ologger.LogToFile("Source: " + onlineFilename);
                                            CoreStaticMembers.ologger.LogToFile("Destination: " + hybridFilePath);
                                            CoreStaticMembers.ologger.LogToFile("Flags: " + info.nFileFlags.ToString());
                                            CoreStaticMembers.ologger.LogToFile("Is Compressed: " + compressed.ToString());
                                            CoreStaticMembers.ologger.LogToFile("Is Encrypted: " + encrypted.ToString());
                                            CoreStaticMembers.ologger.LogToFile("######################################\n");

                                            // The encryption password is passed as the key only
                                            // when the encrypted flag is set; otherwise the key is
                                            // an empty string.
                                            var encKey = "";
                                            if (encrypted) encKey = Settings.GetInstance()._OnlineSettings.EncryptionPassword;
                                            var sourceFilePath = onlineFilename;

                                            var doCopy = true;
                                            // When a block-level base is being copied, an rsync
                                            // delta is not copied. Otherwise the source becomes
                                            // the base file in the cache if that file exists; if
                                            // it does not, nothing is copied.
                                            if (isCopyBLBase) //just backing up
                                            {
                                                if (isRsyncDelta)
                                                {
                                                    doCopy = false;
                                                }
                                                else if (!string.IsNullOrEmpty(BLCacheFileLocation) && File.Exists(BLCacheFileLocation))
                                                {
                                                    sourceFilePath = BLCacheFileLocation;
                                                }
                                                else
                                                {
                                                    CoreStaticMembers.ologger.LogError("Could not find file: " + BLCacheFileLocation);
                                                    doCopy = false;
                                                }
                                            }

                                            if (blockLevel)
                                            {
                                                // A block-level rsync file that is not a base is
                                                // copied from its rsync delta file. This check runs
                                                // after the one above, so it can turn copying back
                                                // on; if no delta file exists, nothing is copied.
                                                if (isRsyncDelta && !isDeltaBase)
                                                {
                                                    var syncman = new RSyncManager();
                                                    var deltaFilePath = syncman.GetDeltaFilePath(onlineFilename);

                                                    if (string.IsNullOrEmpty(deltaFilePath) || !File.Exists(deltaFilePath))
                                                    {
                                                        doCopy = false;
                                                    }
                                                    else
                                                    {
                                                        doCopy = true;
                                                        sourceFilePath = deltaFilePath;
                                                    }
                                                }
                                            }

                                            
                                            // A database record is written only after
                                            // CopyHybridFileEx reports success, so a failed copy
                                            // leaves no record pointing at the repository path.
                                            if(doCopy && CopyHybridFileEx(sourceFilePath, hybridFilePath, onlineFilename, modificationTime, compressed, encrypted, encKey))
                                            {
                                                InsertHybridRecord(UInt64.Parse(hash64), onlineFilename, info.nFileFlags, recordFileSize);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        CoreStaticMembers.ologger.LogError("Failed copying Hybrid file");
                                        CoreStaticMembers.ologger.LogException(ex.Message, ex);
                                    }
                                }
                                else
                                {
                                    CoreStaticMembers.ologger.LogError("Hybrid destination is longer than 260 characters, file will be skipped from hybrid backup");
                                }
                            }                           

                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogError("No path specified for hybrid backup");
                        }

                        // Deletion errors are ignored. The finally block repeats the deletion, so
                        // the cache file is removed even when an exception skipped this step.
                        if (isCached)
                        {
                            try
                            {
                                File.Delete(info.sCachePath);
                                File.Delete(info.sCachePath + ".GSXml");
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed taking file into hybrid backup");
                        CoreStaticMembers.ologger.LogException("File: " + fullName);
                        CoreStaticMembers.ologger.LogException("Reason: ", ex);
                    }
                    finally
                    {
                        // when cancelling the reindex hybrid OR the full backup, commit and disconnect..
                        if ((_bHybridReIndexStarted && IsHybridReindexingAborted()) || ((bBackupManagerAborted || bBackupManagerPaused) && !_bHybridReIndexStarted))
                        {
                            // During a re-index, only the re-index abort event counts; outside
                            // one, a backup abort or pause counts. In either case pending entries
                            // are committed, the database is disconnected and the reference is
                            // dropped.
                            if (_hybridDB != null)
                            {
                                CoreStaticMembers.ologger.LogToFile("Abort/Pause backup detected. Committing Hybrid DB entries and disconnecting");
                                _hybridDB.ForceCommitTransactions(false);
                                _hybridDB.DisconnectDB();
                                _hybridDB = null;
                            }
                        }

                        // Deleting files that are already gone raises no error, so running this a
                        // second time after the try block is harmless.
                        if (isCached)
                        {
                            try
                            {
                                File.Delete(info.sCachePath);
                                File.Delete(info.sCachePath + ".GSXml");
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }                
            }
            return hybridFilePath;
        }
        

        /// <summary>
        /// Passes upload errors on to BackupManagerErrorOcurredEvent. If no one has subscribed, or
        /// a subscriber throws, the exception is logged instead of propagating.
        /// </summary>
        private void oUploadOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                BackupManagerErrorOcurredEvent.Invoke(errorCode,sErrorMessage);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- oOnlineHandler_OnlineHandlerError ... Ex.Message " + ex.Message, LogActionStatus.Success, LogActionType.UnhandledException);
            }
        }

        /// <summary>
        /// Passes upload progress to subscribers unchanged, and logs any exception instead of
        /// letting it reach the upload handler.
        /// </summary>
        private void oUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {
            try
            {
                BackupManagerProgressEvent.Invoke(oProgressInfo);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- oOnlineHandler_OnlineHandlerActionProgress ... Ex.Message " + ex.Message, LogActionStatus.Success, LogActionType.UnhandledException);
            }
        }

        /// <summary>
        /// Progress from thumbnail uploads is received and ignored.
        /// </summary>
        private void oThumbsUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// Thumbnail results are only logged. Neither success nor failure changes the backup list,
        /// the versions or the counters.
        /// </summary>
        private void oThumbsUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile(" ENTER oThumbsUploadOnlineHandler_UploadFilesCompleteEvent : ", LogActionStatus.Success, LogActionType.HttpRequest);

            for (int i = 0; i < filesName.Length; i++)
            {
                string fileName = sDecodeFrom64(filesName[i].sFileName);
                CoreStaticMembers.ologger.LogToFile(" Thumbs Files Upload .... File Name ::: " + fileName + "  Error Code : " + errorCode[i], LogActionStatus.Success, LogActionType.HttpRequest);
            }
            CoreStaticMembers.ologger.LogToFile(" EXIT oThumbsUploadOnlineHandler_UploadFilesCompleteEvent : ", LogActionStatus.Success, LogActionType.HttpRequest);
        }

        private void oCheckDeDupOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile(" CheckDeDup Que Complete Rcecived ", LogActionStatus.Success, LogActionType.HttpRequest);
            // Records that the dedup check queue has reported completion; nothing here resets the
            // flag.
            bDedupQueCompleteRecieved = true;
        }

        private void oCheckDeDupOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                BackupManagerErrorOcurredEvent.Invoke(errorCode, sErrorMessage);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- oOnlineHandler_OnlineHandlerError ... Ex.Message " + ex.Message, LogActionStatus.Success, LogActionType.UnhandledException);
            }
        }
                
        /// <summary>
        /// Writes the finish time as a local file-time number inside a BackupRun element.
        /// vLoadBackupSettings reads it back with the matching FromFileTime. Any write failure is
        /// logged and leaves the old file as it was.
        /// </summary>
        private void vSaveLastBackupDate()
        {
            try
            {
                using (XmlWriter writer = XmlWriter.Create(oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath))
                {
                    writer.WriteStartElement("BackupRun");

                    writer.WriteElementString("LastBackupDate", dtiBackupFinishTime.ToFileTime().ToString());

                    writer.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BakupManager---vSaveLastBackupDate Exc: " + ex.Message, LogActionStatus.Success, LogActionType.UnhandledException);
            }

        }

        /// <summary>
        /// A missing settings file sets the last backup time to now. A missing element or a bad
        /// number throws, and the exception is logged, leaving dtiBackupFinishTime unchanged.
        /// </summary>
        private void vLoadBackupSettings()
        {
            try
            {
                if (File.Exists(oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath);
                    string lastBackupDate = doc.GetElementsByTagName("LastBackupDate").Item(0).InnerText;

                    this.dtiBackupFinishTime = DateTime.FromFileTime(Convert.ToInt64(lastBackupDate));
                }
                else
                {
                    dtiBackupFinishTime = DateTime.Now;
                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BakupManager---vLoadBackupSettings Exc: " + ex.Message, LogActionStatus.Success, LogActionType.UnhandledException);
            }
        }

        /// <summary>
        /// The stored hash is lower-cased but sNewHash is compared as given, so it must already be
        /// lower-case to match. Any load or lookup failure returns false.
        /// </summary>
        private bool bCompareFilesHashes(string sSourceGSXMLFilePath, string sNewHash)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(sSourceGSXMLFilePath);
                string oldHash = doc.SelectSingleNode(@"OnlineApi/GSXml/FileHash").InnerText;

                return oldHash.ToLower() == sNewHash;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the CallbackPath text from a descriptor file. A missing node is turned into an
        /// exception, so it is logged like a load failure and gives an empty string.
        /// </summary>
        private string sGetFilePathFromGSXMl(string sSourceGSXMLFilePath)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(sSourceGSXMLFilePath);
                XmlNode node = doc.SelectSingleNode(@"OnlineApi/GSXml/CallbackPath");

                if (node != null)
                {
                    return  node.InnerText;
                }
                else
                {
                    throw new Exception("Failed reading Callback path from GSXML");
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
                return string.Empty;
            }
        }

        private void vUploadThumbs()
        {
            try
            {
                // A new handler is created for each call. Completion and errors share the main
                // upload handlers, while progress and per-file results go to the
                // thumbnail-specific ones. Only after the events are wired is the request sent.
                oThumbsUploadOnlineHandler = new Upload(true, false, "");
                oThumbsUploadOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oUploadOnlineHandler_OnlineHandlerActionComplete);
                oThumbsUploadOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oUploadOnlineHandler_OnlineHandlerError);
                oThumbsUploadOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oThumbsUploadOnlineHandler_OnlineHandlerActionProgress);
                oThumbsUploadOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oThumbsUploadOnlineHandler_UploadFilesCompleteEvent);
                oThumbsUploadOnlineHandler.ReportSpeedEvent += new OnlineHandlerBase.ReportSpeedDelegate(oUploadOnlineHandler_ReportSpeedEvent);
                oThumbsUploadOnlineHandler.vSendOnlineHandlerRequest(new CommonTypes.MachineInfo());
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Upload instance ... Ex.Message " + ex.Message, LogActionStatus.Success, LogActionType.UnhandledException);
            }
        }
               
        //to send ui essages for different actions in BackupManager
        private void vSendGenericUIProgress(BackupProgressState enumState)
        {
            // Unlike the handlers above, this has no try block, so an exception from the event,
            // including one raised when it has no subscriber, reaches the caller.
            BackupProgressInfo info = new BackupProgressInfo();
            info.enumProgressState = enumState;

            BackupManagerProgressEvent.Invoke(info);
        }
        
    }
}

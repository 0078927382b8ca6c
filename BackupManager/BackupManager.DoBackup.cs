/*
 * Runs the backup worker loop for one BackupManager instance. It waits for a run signal, clears
 * the backup cache and prepares cold-storage, extension, VSS and network state. It then repeatedly
 * takes items from m_backupList and sends each file down one of three paths: an rsync delta or
 * signature, an xdelta delta or new base, or plain hashing. Each path can read through a VSS
 * snapshot path or straight from the file. When the list, the cache folders and the dedup folders
 * are all empty and population has finished, it commits hybrid transactions, schedules the next
 * run and blocks until eventRunBackupNow fires again. Shared flags such as bBackupManagerAborted,
 * bBackupManagerPaused and bBackupManagerWaiting, plus locks on _coldStorageLock, extensionsLock
 * and VssInstanceLock, tie it to the other threads.
 */
using System;
using System.IO;
using System.Threading;
using Dalvonia.ThumbnailsManager;
using Dalvonia.CommonTypes;
using Dalvonia.DeltaManagers;
using Dalvonia.Scheduler;
using Dalvonia.xDeltaManager;
using VSSManager;
using Dalvonia.DataXMlHandler;

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
       
        /// <summary>
        /// Thread body for the backup worker. It returns early only when bBackupManagerAborted is
        /// set before or right after the initial run signal. Otherwise it loops until that flag is
        /// set. Exceptions inside one item are caught per item, so one bad file does not end the
        /// thread. An exception outside the item loop is reported through SendEvent_ErrorOccured.
        /// Either way, the method always finishes by stopping speed calculation and VSS.
        /// </summary>
        private void DoBackup()
        {
            // An empty culture name gives the invariant culture, so number and date text that this
            // thread formats or parses does not depend on the machine's regional settings.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");            
            // Checked before any UI or scheduler signalling, so an abort requested before the
            // thread starts leaves the scheduler event unset.
            if(bBackupManagerAborted)
                return;

            // Reports the waiting state first, then tells the scheduler the worker is ready, and
            // only then blocks. A run signal sent before eventBackupInitilaized is set would
            // otherwise have no worker state to report against.
            vSendGenericUIProgress(DalvoniaSharedLib.BackupProgressState.BackupWaiting);
			// bBackupManagerFinished is true only while the thread is idle waiting for a run. It
			// is cleared as soon as the signal arrives.
			bBackupManagerFinished = true;
			BackupScheduler.eventBackupInitilaized.Set();
			// Blocks with no timeout until another thread sets eventRunBackupNow, either the
			// scheduler or a manual run request.
			eventRunBackupNow.WaitOne();
			bBackupManagerFinished = false;
          
			bBackupManagerWaiting = false;

            // The abort flag is checked again because the thread may have been woken only so it
            // can exit.
            if (bBackupManagerAborted)
                return;

            // VSS decisions later call LocalDrivesEnumHandler.IsDriveLocal, so the local drive
            // list must be ready before any file is processed.
            if (!LocalDrivesEnumHandler.IsListLoaded)
            {
                LocalDrivesEnumHandler.LoadLocalDrivesList();

                // Polls every 200 ms. It stops once the list is loaded or once enumeration is no
                // longer running, so a failed enumeration does not block the thread forever.
                while (!LocalDrivesEnumHandler.IsListLoaded && LocalDrivesEnumHandler.IsEnumerating)
                    Thread.Sleep(200);
            }

            //clean up any pending reovery objects in meta
            string[] sArrGsxmlFilePath;
            DalvoniaSharedLib.DalvoniaErrorCodes[] error;
            

            // Runs before the cache is emptied, so any pending dedup metadata in the cache can
            // still be inspected by the recovery object.
            oRecoveryObject.sArrCheckForPendingCheckDeDupGSXML( out sArrGsxmlFilePath, out error);
            CoreStaticMembers.ologger.LogToFile("BEGIN DELETING ALL FILES FROM BACKUP CACHE");
            // Takes only the top level of the cache directory. Files in subfolders are not deleted
            // here.
            var files = Directory.GetFiles(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory);

            foreach (var file in files)
            {
                try
                {
                    // Each file is deleted on its own. A file that is locked or already gone is
                    // logged and skipped rather than stopping the startup sequence.
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("DoBackup ... Unable to Delete the file : " + file + " ... Ex.Message ::: " + ex.Message);
                }
            }

            CoreStaticMembers.ologger.LogToFile("END DELETING ALL FILES FROM BACKUP CACHE");
            // The UI moves to the in-process state before the populator wait, so it shows activity
            // even while scanning has not produced items yet.
            vSendGenericUIProgress(DalvoniaSharedLib.BackupProgressState.BackupOnProcess);
            // Blocks until the file populator signals that it has started, so m_backupList is
            // being filled before the fetch loop begins.
            oFilesPopulator.MrePopulaterStart.WaitOne();

            // _ColdStorageVal is rebuilt on every run under _coldStorageLock. Other threads and
            // the per-file checks below therefore never see a half-built validator.
            lock (_coldStorageLock)
            {
                // Reset to null first. When neither condition below holds, the value stays null,
                // and the per-file check at 188 then treats every file as not cold storage.
                _ColdStorageVal = null;
                var settingsInstance = Settings.GetInstance();

                // A validator is created when cold storage is enabled or when StorageType is
                // greater than 1. For example, StorageType 2 builds one even with
                // EnableColdStorage false.
                if (settingsInstance._Configurations.EnableColdStorage || settingsInstance._Configurations.StorageType > 1)
                {
                    // The validator reads from the DataXML path, so the cold-storage decisions
                    // follow whatever that file holds at the start of this run.
                    _ColdStorageVal = new DalvoniaSharedLib.ColdStorageValidator(settingsInstance._DalvoniaPaths.DataXMLPath);
                }
            }

            // Extension lists and hybrid filters are reloaded at the start of every run, so
            // settings changes made while idle take effect on the next backup.
            ReloadExtensionsList();
            InitializeHybridFiltersManager();

            // VssInstanceLock guards _VSSManager because the finish sequence below replaces the
            // instance and the end of the method disposes its snapshot.
            lock (VssInstanceLock)
            {
                if (_VSSManager == null)
                {
                    // GetInstance returns the VSS snapshot manager. It is created only when none
                    // is held yet.
                    _VSSManager = VSSSnapshotManager.GetInstance();
                    _VSSManager.SetLog(CoreStaticMembers.ologger);
                }

                // The snapshot-creation handler is added on each run. The finish sequence removes
                // it from the old instance and adds it to the replacement, so each live instance
                // keeps one subscription from that path.
                _VSSManager.CreatingVssSnapshtEvent += _VSSManager_CreatingVssSnapshtEvent;
            }

            bHandleNetworkConnection(false);

            try
            {
               
                // Seeds oBckup and fsiInfo before the loop. The first loop pass fetches again and
                // overwrites both.
                BackupItem oBckup = m_backupList.FetchFirst();
                FileSystemInfo fsiInfo = (oBckup == null) ? null : oBckup.fsiFile;
     
                // bAborted is true when a file was not completed. In that case the cache
                // output and delta residues are deleted and the item is left unprocessed. When it
                // is false, the item is counted and marked Processed.
                int nCurrentIndex = 0;
				bool bAborted = false;
                // bSkipped records that the most recent item was passed over, either because the
                // versioning manager declined it or because VSS reported it as being modified. The
                // finish condition at 825 reads it.
                bool bSkipped = false;
                // The outer loop restarts the inner fetch loop after each drain or after a
                // scanning pause. It exits only when the abort flag is set.
                while (!bBackupManagerAborted)
                {
                    // The inner loop handles one backup item per pass. It breaks when the list
                    // yields no item or when a finished run is resumed.
                    while (!bBackupManagerAborted)
                    {
                        // Reset on every pass, so an abort result from the previous file cannot
                        // mark or skip the current one.
                        bAborted = false;
                        try
                        {
                            PendingReason currFileState;
                            // When not paused, the next item is taken in list order. When paused,
                            // the item at nCurrentIndex is read instead, so the position is held
                            // across the pause.
                            if (!bBackupManagerPaused)
                            {
                                // currFileState carries the pending reason for the item. A
                                // RetryVSS reason later forces VSS for that file.
                                oBckup = m_backupList.FetchNextWithReason(out currFileState);
                                fsiInfo = (oBckup == null) ? null : oBckup.fsiFile;

                            }
                            else
                            {
                                oBckup = m_backupList.GetAt(nCurrentIndex, out currFileState);
                                fsiInfo = (oBckup == null) ? null : oBckup.fsiFile;

                            }
                            // Items already marked Processed are skipped with continue, which also
                            // bypasses the pause wait below.
                            if (oBckup != null)
                            {
                                bSkipped = false;
                                if (oBckup.enumFileStatus == BackupItemStatus.Processed)
                                    continue;
                            }

                            // mrePauseEvent acts as a manual gate. While it is reset, the thread
                            // blocks here after fetching an item but before touching the file.
                            mrePauseEvent.WaitOne();

                            // A null fsiInfo means the list had nothing to hand out. Control goes
                            // to the drain and finish logic in the else branch at 816.
                            if (fsiInfo != null)
                            {
                                FileAttributes fileAttributes = fsiInfo.Attributes;
                                // Directories can reach the list but are never backed up. They are
                                // removed so they are not fetched again.
                                if ((fileAttributes & FileAttributes.Directory) > 0)
                                {
									m_backupList.RemoveEntry(fsiInfo);
                                }
                                else
                                {
                                    // The cast assumes every non-directory entry is a FileInfo.
                                    // The versioning manager decides whether this file needs a new
                                    // backup at all.
                                    var tobeBackuped = CoreStaticMembers.oVersioningManager.bBackupManuallyWatchedFile((FileInfo)fsiInfo);

                                    if (!tobeBackuped)
                                    {
                                        // A declined file sets bSkipped, which lets the finish
                                        // check treat a non-empty list as done when nothing in it
                                        // needs work.
                                        bSkipped = true;
                                        continue;
                                    }

                                    // These flags tell other threads that processing is running
                                    // and the run has not completed. They are cleared again in the
                                    // finish sequence.
                                    bProcessingStarted = true;
                                    bBackupManagerCompleted = false;
                                    // Counts only files that reach processing, so in paused mode
                                    // the index points just past the last file handled.
                                    nCurrentIndex++;
                                    #region<HandlingExtensions>

                                    // Extension lookup is lower-cased, so ".JPG" and ".jpg" match
                                    // the same stream rule.
                                    FilesExtensions fExtensions = FilesExtensions.oSearchForExtensionOnFilesLists(fsiInfo.Extension.ToLower(), oCurrentIncludeHandler.DicStreamRulesExtensions);
         
                                   
                                    bool bThumb = false;
                                    if (fExtensions != null)
                                    {
                                        // Thumbnails are wanted only when the extension rule asks
                                        // for them and the file length passes
                                        // Settings.NeedGenerateThumb. A missing rule leaves bThumb
                                        // false.
                                        bThumb = fExtensions.bGenerateThumbnail && Settings.NeedGenerateThumb(((FileInfo)fsiInfo).Length);
                                    }
                                    // Streaming must also be enabled, otherwise no thumbnail is
                                    // made even for matching extensions.
                                    if (bThumb && oSettings._Configurations.EnableStream)
                                    {
                                        if (Settings.NeedGenerateThumb(((FileInfo)fsiInfo).Length))
                                        {
                                            // Thumbnails are generated and uploaded before
                                            // hashing. Their hashes are then stored on the hash
                                            // plugin so the file's own processing can carry them.
                                            ThumbnailsManager.ThumbnailsManager objThumb = new ThumbnailsManager.ThumbnailsManager(fsiInfo.FullName);
                                            objThumb.vGenerateThumbs();
                                            vUploadThumbs();
                                            _IHashGeneratorPlugin.SmallThumbnailHash = objThumb.sSmallThumbHash;
                                            _IHashGeneratorPlugin.LargeThumbnailHash = objThumb.sLargeThumbHash;
                                        }
                                    }

                                    // Both flags start false for every file. They are only raised
                                    // by the checks inside the extensionsLock block.
                                    bool bForceVSSOnCurFile = false;
                                    bool bForceXdeltaOnCurFile = false;

					                var ext = fsiInfo.Extension.ToLower();

                                    CoreStaticMembers.ologger.LogToFile("Checking VSS and BL rules for extension: " + (ext ?? string.Empty));

					                // Stays false when no validator was built for this run.
					                bool bIsColdStorageFile = false;
                                    lock (_coldStorageLock)
                                    {
                                        if (_ColdStorageVal != null)
                                        {
                                            // The raw path test result is then passed through
                                            // Settings.ValidateColdStorageitem, which may change
                                            // it according to the overwrite rule.
                                            bIsColdStorageFile = _ColdStorageVal.IsColdStorageFile(fsiInfo.FullName);

                                            //validate OverWrite functionalty for Enterprise
                                            bIsColdStorageFile = Settings.ValidateColdStorageitem(bIsColdStorageFile);
                                            
                                        }    
                                    }

                                    CoreStaticMembers.ologger.LogToFile("Is Cold Storage file: " + bIsColdStorageFile);

					                // extensionsLock keeps the VSS and block-level extension lists
					                // stable while this file is classified.
					                lock (extensionsLock)
					                {
						                // The result picks one of three outcomes: skip the file
						                // now, force a VSS read, or read normally.
						                var enableVSSResult = EnableVSSForFile(fsiInfo.FullName);

                                        // A continue inside the lock leaves the lock block, and C#
                                        // releases the monitor on that exit. The file stays
                                        // unprocessed and bSkipped is set.
                                        if (enableVSSResult == VSSError.SkipFile)
                                        {
                                            CoreStaticMembers.ologger.LogToFile("File is being modified, skip");
                                            bSkipped = true;
                                            continue;
                                        }
                                        else
                                        {
                                            // VSS is forced either by the extension rule or
                                            // because the item was queued earlier with reason
                                            // RetryVSS.
                                            bForceVSSOnCurFile= (enableVSSResult == VSSError.ForceVSS || currFileState == PendingReason.RetryVSS);
                                        }                                            
                                                                                   
                                        CoreStaticMembers.ologger.LogToFile("Force VSS on file: " + bForceVSSOnCurFile);

						                // Block-level handling applies only to extensions listed
						                // in aBLExtensions. An empty extension never matches.
						                if (!string.IsNullOrEmpty(ext) && aBLExtensions.Contains(ext))
						                {
							                var fObj = oBckup.fsiFile as FileInfo;

							                // Block level is used when the file is larger than
							                // MinBlSize. It is also used when fsiFile is not a
							                // FileInfo, because then fObj is null and the size
							                // test is skipped.
							                if (fObj == null || fObj.Length > MinBlSize)
							                {
								                bForceXdeltaOnCurFile = true;   
							                }
							                else
                                            {
                                                CoreStaticMembers.ologger.LogToFile("File size is less than 5 MB, will not be taken as block level");
                                                bForceXdeltaOnCurFile = false;
                                            }
							                
						                }

                                        CoreStaticMembers.ologger.LogToFile("Force xDelta on file: " + bForceXdeltaOnCurFile);
					                }

                                   

                                    // VSS snapshots are only taken on local drives. A network path
                                    // drops back to the normal read path even if VSS was
                                    // requested.
                                    if (bForceVSSOnCurFile && !LocalDrivesEnumHandler.IsDriveLocal(fsiInfo.FullName))
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Drive is not VSS supported, no VSS snapshot will be generated: " + fsiInfo.FullName);
                                        bForceVSSOnCurFile = false;
                                    }

                                    if (bForceVSSOnCurFile)
                                    {
                                        try
                                        {
                                            // Stays null unless the VSS manager maps the file onto
                                            // the snapshot volume.
                                            string filePathOnVSSVolume = null;
                                            try
                                            {
                                                // The mapping runs under VssInstanceLock because the
                                                // finish sequence can swap _VSSManager on another
                                                // code path.
                                                lock (VssInstanceLock)
                                                {
                                                    if (_VSSManager != null)
                                                    {
                                                        // Fills filePathOnVSSVolume with the file's location
                                                        // inside the snapshot. A thrown exception is logged
                                                        // and does not stop the file.
                                                        _VSSManager.GetVssVolumePath(fsiInfo.FullName, ref filePathOnVSSVolume);
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                CoreStaticMembers.ologger.LogToFile("Failed to generate vss path, will try with normal path", GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Exception);
                                                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message, GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Exception);
                                            }

                                            // With no snapshot path, the live file path is used,
                                            // so every later read in this branch still has a valid
                                            // source.
                                            if (string.IsNullOrEmpty(filePathOnVSSVolume))
                                                filePathOnVSSVolume = fsiInfo.FullName;

                                            // Block-level files go through rsync or xdelta. Other
                                            // files are hashed from the snapshot path at 530.
                                            if (bForceXdeltaOnCurFile)
                                            {
                                                if (CoreStaticMembers.oVersioningManager != null)
                                                {
                                                    // The cached DB records are keyed by the hash of the
                                                    // full path, and the same key is used at 292.
                                                    var hashKey = HashGenerator.sComputeHashForString(fsiInfo.FullName);
                                                    if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(hashKey))
                                                    {
                                                        var fInfo = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[hashKey];
                                                        if (fInfo != null)
                                                        {
                                                            lock (_coldStorageLock)
                                                            {
                                                                // Runs under _coldStorageLock with the current
                                                                // validator. When the run has no validator, it
                                                                // receives null.
                                                                VerifyBlockLevelSingleFileStorage(fInfo, _ColdStorageVal);    
                                                            }
                                                        }
                                                    }
                                                }

                                                // The block-level type selects rsync or xdelta for
                                                // this path.
                                                var blType = BlockLevelManager.GetBlockLevelType(fsiInfo.FullName);

                                                if (blType == BlockLevelManager.BlockLevelType.Rsync)
                                                {
                                                    // Tells the UI that a delta operation has started
                                                    // for this file before the delta work begins.
                                                    vSendXDeltaOPorogress(fsiInfo.FullName);

                                                    var curHash = HashGenerator.sComputeHashForString(fsiInfo.FullName);
                                                    bool bUseDelta = false;

                                                    if (CoreStaticMembers.oVersioningManager != null)
                                                    {
                                                        // bUseDelta starts true whenever the path has a cached
                                                        // record. It is cleared when that record lacks
                                                        // bIsFullOriginal while a signature exists.
                                                        bUseDelta = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(curHash);

                                                        if (bUseDelta)
                                                        {
                                                            var fInfo = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[curHash];

                                                            if ((fInfo.m_flags & DalvoniaSharedLib.VersioningInfo.InfoFlags.bIsFullOriginal) != DalvoniaSharedLib.VersioningInfo.InfoFlags.bIsFullOriginal 
                                                                && File.Exists(RSyncManager.GetSignatureFilePath(fsiInfo.FullName)))
                                                                bUseDelta = false;
                                                        }
                                                    }

                                                    // The combined result is that a delta is built only
                                                    // when a signature file exists, a cached record
                                                    // exists and that record has bIsFullOriginal. Every
                                                    // other case rebuilds the signature from the full
                                                    // file.
                                                    if (File.Exists(RSyncManager.GetSignatureFilePath(fsiInfo.FullName)) && bUseDelta != false)
                                                    {
                                                        // The cache name is the path hash plus ".zxd". The
                                                        // same path therefore always maps to the same cache
                                                        // file, and a rerun overwrites it.
                                                        var cacheFilePath = Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory,
                                                                                         HashGenerator.
                                                                                             sComputeHashForString(
                                                                                                 fsiInfo.FullName).
                                                                                             ToString());
                                                        cacheFilePath += ".zxd";

                                                        // Old residues are cleared with the delta flag true
                                                        // before a new delta is written.
                                                        _rsManager.RemoveDeltaResidues(fsiInfo.FullName, true);

                                                        string outputFilepath = string.Empty;
                                                        // Reads through the snapshot path. Any result other
                                                        // than SuccessDeltaCreated, or a missing output
                                                        // file, counts as failure.
                                                        var retVal = _rsManager.DoRsync(fsiInfo.FullName, out outputFilepath, filePathOnVSSVolume);

                                                        // On failure, residues are removed again and an
                                                        // exception is thrown. The per-file catch at 535
                                                        // turns that into a completion event with
                                                        // ErrCompressWithfile.
                                                        if (retVal != RSyncManager.ErrorCodes.SuccessDeltaCreated || string.IsNullOrEmpty(outputFilepath) == true || File.Exists(outputFilepath) == false)
                                                        {
                                                            _rsManager.RemoveDeltaResidues(fsiInfo.FullName, true);
                                                            throw new Exception(string.Format("creating delta for file: \"{0}\" failed with error: {1}", fsiInfo.FullName, retVal.ToString()));
                                                        }

                                                        // The size of the delta output, not of the source
                                                        // file, becomes nFileCost, so cache accounting
                                                        // reflects the smaller upload.
                                                        var sourceFileInfo = new FileInfo(outputFilepath);

                                                        CompressorFileInfo compressedInfo = new CompressorFileInfo()
                                                        {
                                                            SourceFileInfo = sourceFileInfo,
                                                            sOriginalFilePath = fsiInfo.FullName,
                                                            bIsBlockLevel = true,
                                                            bIsBlockLevelRSync = true,
                                                            bIsBlockSource = false,
                                                            bUseThisFileCost = true,
                                                            nFileCost = sourceFileInfo.Length
                                                        };

                                                        
                                                        // The compressor writes to cacheFilePath and reports
                                                        // through bAborted whether it completed.
                                                        _ICompressorBackupPlugin.vProcessFile(compressedInfo, cacheFilePath, true, out bAborted,
                                                                                              _ColdStorageVal);

                                                        // An incomplete compression leaves no partial cache
                                                        // file and no delta residue, so the next attempt
                                                        // starts clean.
                                                        if (bAborted)
                                                        {
                                                            _BlManager.RemoveDeltaResidues(fsiInfo.FullName, false);

                                                            File.Delete(cacheFilePath);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The signature branch names its cache file with the
                                                        // bare path hash, with no ".zxd" suffix.
                                                        var srcFilePath = Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory,
                                                                                       HashGenerator.
                                                                                           sComputeHashForString(
                                                                                               fsiInfo.FullName).
                                                                                           ToString());

                                                        // Residues are cleared with the flag false before
                                                        // the signature is rebuilt.
                                                        _rsManager.RemoveDeltaResidues(fsiInfo.FullName, false);

                                                        string outputFilepath = string.Empty;
                                                        var retVal = _rsManager.DoRsync(fsiInfo.FullName, out outputFilepath, filePathOnVSSVolume);

                                                        // Here only SuccessSignatureCreated counts as
                                                        // success. A delta result in this branch is treated
                                                        // as failure.
                                                        if (retVal != RSyncManager.ErrorCodes.SuccessSignatureCreated ||
                                                            string.IsNullOrEmpty(outputFilepath) || !File.Exists(outputFilepath))
                                                        {
                                                            _rsManager.RemoveDeltaResidues(fsiInfo.FullName, false);
                                                            throw new Exception(string.Format("creating signature for file: \"{0}\" failed with error: {1}", fsiInfo.FullName, retVal.ToString()));
                                                        }

                                                        // The whole source file is compressed because this
                                                        // pass establishes a new signature base.
                                                        var sourceFileInfo = new FileInfo(fsiInfo.FullName);

                                                        // sVolumeSource points the compressor at the
                                                        // snapshot copy. bUseThisFileCost is false, so the
                                                        // cost is left to the compressor.
                                                        CompressorFileInfo compressedInfo = new CompressorFileInfo()
                                                        {
                                                            SourceFileInfo = sourceFileInfo,
                                                            sVolumeSource = filePathOnVSSVolume,
                                                            sOriginalFilePath = fsiInfo.FullName,
                                                            bIsBlockLevel = true,
                                                            bIsBlockLevelRSync = true,
                                                            bIsBlockSource = true,
                                                            bUseThisFileCost = false
                                                        };

                                                        _ICompressorBackupPlugin.vProcessFile(compressedInfo, srcFilePath, true, out bAborted,
                                                                                              _ColdStorageVal);

                                                        if (bAborted)
                                                        {
                                                            _BlManager.RemoveDeltaResidues(fsiInfo.FullName, false);

                                                            File.Delete(srcFilePath);
                                                        }
                                                    }

                                                }
                                                else
                                                {
                                                    // Receives the delta file path from DoxDelta when a
                                                    // delta is made.
                                                    string outputFilePath = string.Empty;

                                                    // Defaults to a failure code, so an unexpected path
                                                    // through the branch below still ends in the throw
                                                    // at 518.
                                                    xdeltaManager.ErrorCodes xDRetVal = xdeltaManager.ErrorCodes.ErrFailedxDelta;
                                                    // In the VSS branch, xdelta runs only when the
                                                    // block-level manager answers UseXdelta. Any other
                                                    // answer is treated as ErrStartNewVersion, which
                                                    // builds a fresh base.
                                                    if (_BlManager.IsUseXdeltaOnFile(fsiInfo.FullName) == BlockLevelManager.UseXdeltaOnFileReturnCodes.UseXdelta)
                                                    {
                                                        vSendXDeltaOPorogress(fsiInfo.FullName);
                                                        xDRetVal = _BlManager.DoxDelta(fsiInfo.FullName, out outputFilePath, filePathOnVSSVolume);
                                                    }
                                                    else
                                                    {
                                                        xDRetVal = xdeltaManager.ErrorCodes.ErrStartNewVersion;
                                                    }

                                                    if (xDRetVal == xdeltaManager.ErrorCodes.Success)
                                                    {
                                                        string srcFilePath = string.Empty;
                                                        // The cache name hashes the delta output path, not
                                                        // the source path, and keeps the source file's
                                                        // extension.
                                                        srcFilePath = Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(outputFilePath) + Path.GetExtension(fsiInfo.FullName));

                                                        var sourceFileInfo = new FileInfo(outputFilePath);

                                                        // sCustomExtension ".zxd" marks the compressed
                                                        // output as an xdelta delta. The cost is the delta
                                                        // file's length.
                                                        CompressorFileInfo compressedInfo = new CompressorFileInfo
                                                                                                {
                                                                                                    SourceFileInfo =
                                                                                                        sourceFileInfo,
                                                                                                    sOriginalFilePath
                                                                                                        =
                                                                                                        fsiInfo.
                                                                                                        FullName,
                                                                                                    bIsBlockLevel
                                                                                                        = true,
                                                                                                    bIsBlockSource
                                                                                                        = false,
                                                                                                    sCustomExtension
                                                                                                        = ".zxd",
                                                                                                    bUseThisFileCost = true,
                                                                                                    nFileCost = sourceFileInfo.Length
                                                                                                };

                                                       
                                                        // The delta goes to srcFilePath. On abort, only that
                                                        // cache file is removed in this branch.
                                                        _ICompressorBackupPlugin.vProcessFile(compressedInfo, srcFilePath, true, out bAborted,
                                                                                              _ColdStorageVal);

                                                        if (bAborted)
                                                        {
                                                            File.Delete(srcFilePath);
                                                        }
                                                    }
                                                    else if (xDRetVal == xdeltaManager.ErrorCodes.ErrFailFindBase ||
                                                             xDRetVal == xdeltaManager.ErrorCodes.ErrStartNewVersion)
                                                    {
                                                        // This branch runs when no base exists or a new
                                                        // version was requested. It produces a new full base
                                                        // file.
                                                        string srcFilePath = string.Empty;
                                                        // In this VSS branch the base's cache name is the
                                                        // bare path hash, with no extension appended.
                                                        srcFilePath = Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(fsiInfo.FullName).ToString());
                                                        // The base path is computed by xdeltaManager for the
                                                        // source path.
                                                        string baseFilePath = xdeltaManager.GetBaseFilePath(fsiInfo.FullName);
                                                        // Drops the last extension while keeping the
                                                        // directory. For example, D:\bl\abc.tmp becomes
                                                        // D:\bl\abc.
                                                        baseFilePath = Path.Combine(Directory.GetParent(baseFilePath).FullName, Path.GetFileNameWithoutExtension(baseFilePath));
                                                         
                                                        // Old delta residues for the file are removed before
                                                        // a new base is written.
                                                        _BlManager.RemoveDeltaResidues(fsiInfo.FullName, false);

                                                        string bFilePath = string.Empty;
                                                        // Stays true unless the check below shows too little
                                                        // room. A failure to read drive info is only logged,
                                                        // so the base is still attempted.
                                                        bool bSpaceAvailable = true;

                                                        try
                                                        {
                                                            // Free space is measured on the drive holding the
                                                            // backup cache, found from the root of its path.
                                                            string cacheRoot = Path.GetPathRoot(oSettings._DalvoniaPaths.BackupCacheDirectory);
                                                            DriveInfo cacheDriveInfo = new DriveInfo(cacheRoot);

                                                            long fileSize = ((FileInfo)fsiInfo).Length;

                                                            CoreStaticMembers.ologger.LogToFile("Root Directory: " + cacheRoot);
                                                            CoreStaticMembers.ologger.LogToFile("File Size: " + fileSize);
                                                            CoreStaticMembers.ologger.LogToFile("Free Space on Disk: " + cacheDriveInfo.AvailableFreeSpace);

                                                            // Uses <= so equal sizes also fail. A 4 GB file with
                                                            // exactly 4 GB free is rejected.
                                                            if (cacheDriveInfo.AvailableFreeSpace <= fileSize)
                                                            {
                                                                bSpaceAvailable = false;
                                                            }
                                                        }
                                                        catch (Exception)
                                                        {
                                                            CoreStaticMembers.ologger.LogToFile("Failed to get free space for backup cache drive", GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Exception);
                                                            CoreStaticMembers.ologger.LogToFile("Current cache folder: " + oSettings._DalvoniaPaths.BackupCacheDirectory, GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Exception);
                                                            bAborted = true;
                                                        }

                                                        // Throwing sends the file to the per-file catch,
                                                        // which reports ErrCompressWithfile.
                                                        if (!bSpaceAvailable)
                                                        {
                                                            throw new Exception("Not enough free space available in cache drive to store base file");
                                                        }

                                                        // Copies the file from the snapshot path to
                                                        // baseFilePath and returns the base file path. The
                                                        // final true argument is passed with the same value
                                                        // at 736 and 742.
                                                        bFilePath = _ICompressorBackupPlugin.vProcessFile(fsiInfo.FullName, filePathOnVSSVolume, baseFilePath, false, out bAborted, 
                                                                                _ColdStorageVal, true);

                                                        // The base is compressed into the cache only when
                                                        // the copy completed and returned a path.
                                                        if (!bAborted && !String.IsNullOrEmpty(bFilePath))
                                                        {
                                                            var sourceFileInfo = new FileInfo(bFilePath);

                                                            // bIsBlockSource true marks this upload as a full
                                                            // base rather than a delta.
                                                            CompressorFileInfo compressedInfo = new CompressorFileInfo()
                                                            {
                                                                SourceFileInfo = sourceFileInfo,
                                                                sOriginalFilePath = fsiInfo.FullName,
                                                                bIsBlockLevel = true,
                                                                bIsBlockSource = true
                                                            };

                                                            _ICompressorBackupPlugin.vProcessFile(compressedInfo, srcFilePath, true, out bAborted,
                                                                                              _ColdStorageVal);
                                                        }

                                                        // Either an aborted copy or an aborted compression
                                                        // removes residues and the cache file.
                                                        if (bAborted)
                                                        {
                                                            _BlManager.RemoveDeltaResidues(fsiInfo.FullName, false);
                                                            File.Delete(srcFilePath);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Any other xdelta result is an error for this file
                                                        // and is reported through the per-file catch.
                                                        throw new Exception("Differential backup failed for file: " + fsiInfo.FullName);
                                                    }
                                                }

                                                // Only a completed block-level pass marks the item
                                                // Processed here. The check at 797 then counts it.
                                                if (!bAborted) // file processed
                                                {
                                                    oBckup.enumFileStatus = BackupItemStatus.Processed;
                                                }
                                                
                                            }
                                            else
                                            {
                                                // Non-block-level files are hashed straight from the
                                                // snapshot path or its fallback. bAborted reports
                                                // completion.
                                                _IHashGeneratorPlugin.vProcessFile(fsiInfo.FullName, filePathOnVSSVolume, string.Empty,
                                                                        false,
                                                                        out bAborted, _ColdStorageVal);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            CoreStaticMembers.ologger.LogToFile("Failed to calculate File hash from VSS path", GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Exception);
                                            CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Exception);
                                           
                                            // Raises the hash plugin's completion handler directly
                                            // with ErrCompressWithfile, so listeners see this file
                                            // end as a failure.
                                            _IHashGeneratorPlugin_FileProcessingCompletedEvent(fsiInfo.FullName,
											                                DalvoniaSharedLib.DalvoniaErrorCodes.ErrCompressWithfile, true);
                                        }
                                    }
                                    else
                                    {
                                        // Non-VSS path: it has the same structure as the VSS
                                        // branch above, but every read uses the live file.
                                        try
                                        {
                                            // The block-level record check and the rsync decision
                                            // match the VSS branch.
                                            if (bForceXdeltaOnCurFile)
                                            {
                                                if (CoreStaticMembers.oVersioningManager != null)
                                                {
                                                    var hashKey = HashGenerator.sComputeHashForString(fsiInfo.FullName);
                                                    if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(hashKey))
                                                    {
                                                        var fInfo = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[hashKey];
                                                        if (fInfo != null)
                                                        {
                                                            lock (_coldStorageLock)
                                                            {
                                                                VerifyBlockLevelSingleFileStorage(fInfo, _ColdStorageVal);    
                                                            }
                                                        }
                                                    }
                                                }

                                                var blType = BlockLevelManager.GetBlockLevelType(fsiInfo.FullName);

                                                if (blType == BlockLevelManager.BlockLevelType.Rsync)
                                                {
                                                    vSendXDeltaOPorogress(fsiInfo.FullName);

                                                    var curHash = HashGenerator.sComputeHashForString(fsiInfo.FullName);
                                                    bool bUseDelta = false;

                                                    if (CoreStaticMembers.oVersioningManager != null)
                                                    {
                                                        bUseDelta = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(curHash);

                                                        if (bUseDelta)
                                                        {
                                                            var fInfo = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[curHash];

                                                            if ((fInfo.m_flags & DalvoniaSharedLib.VersioningInfo.InfoFlags.bIsFullOriginal) != DalvoniaSharedLib.VersioningInfo.InfoFlags.bIsFullOriginal
                                                                && File.Exists(RSyncManager.GetSignatureFilePath(fsiInfo.FullName)))
                                                                bUseDelta = false;
                                                        }

                                                    }

                                                    // As in the VSS branch, a delta needs a signature
                                                    // file and a cached record that has bIsFullOriginal.
                                                    if (File.Exists(RSyncManager.GetSignatureFilePath(fsiInfo.FullName)) && bUseDelta != false)
                                                    {                                                   
                                                        var cacheFilePath = Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory,
                                                                                         HashGenerator.
                                                                                             sComputeHashForString(
                                                                                                 fsiInfo.FullName).
                                                                                             ToString());
                                                        cacheFilePath += ".zxd";

                                                        _rsManager.RemoveDeltaResidues(fsiInfo.FullName, true);

                                                        string outputFilepath = string.Empty;
                                                        // DoRsync is called without a volume path here, so
                                                        // it reads the live file.
                                                        var retVal = _rsManager.DoRsync(fsiInfo.FullName, out outputFilepath);

                                                        if (retVal != RSyncManager.ErrorCodes.SuccessDeltaCreated || string.IsNullOrEmpty(outputFilepath) == true || File.Exists(outputFilepath) == false)
                                                        {
                                                            _rsManager.RemoveDeltaResidues(fsiInfo.FullName, true);
                                                            throw new Exception(string.Format("creating delta for file: \"{0}\" failed with error: {1}", fsiInfo.FullName, retVal.ToString()));
                                                        }

                                                        var sourceFileInfo = new FileInfo(outputFilepath);

                                                        CompressorFileInfo compressedInfo = new CompressorFileInfo()
                                                        {
                                                            SourceFileInfo = sourceFileInfo,
                                                            sOriginalFilePath = fsiInfo.FullName,
                                                            bIsBlockLevel = true,
                                                            bIsBlockLevelRSync = true,
                                                            bIsBlockSource = false,
                                                            bUseThisFileCost = true,
                                                            nFileCost = sourceFileInfo.Length
                                                        };

                                                     
                                                        _ICompressorBackupPlugin.vProcessFile(compressedInfo, cacheFilePath, true, out bAborted,
                                                                                              _ColdStorageVal);

                                                        if (bAborted)
                                                        {
                                                            _BlManager.RemoveDeltaResidues(fsiInfo.FullName, false);

                                                            File.Delete(cacheFilePath);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        var srcFilePath = Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory,
                                                                                       HashGenerator.
                                                                                           sComputeHashForString(
                                                                                               fsiInfo.FullName).
                                                                                           ToString());

                                                        _rsManager.RemoveDeltaResidues(fsiInfo.FullName, false);

                                                        string outputFilepath = string.Empty;
                                                        // The signature is rebuilt from the live file.
                                                        var retVal = _rsManager.DoRsync(fsiInfo.FullName, out outputFilepath);

                                                        if (retVal != RSyncManager.ErrorCodes.SuccessSignatureCreated ||
                                                            string.IsNullOrEmpty(outputFilepath) || !File.Exists(outputFilepath))
                                                        {
                                                            _rsManager.RemoveDeltaResidues(fsiInfo.FullName, false);
                                                            throw new Exception(string.Format("creating signature for file: \"{0}\" failed with error: {1}", fsiInfo.FullName, retVal.ToString()));
                                                        }

                                                        var sourceFileInfo = new FileInfo(fsiInfo.FullName);

                                                        // Unlike the VSS branch, no sVolumeSource is set, so
                                                        // the compressor reads SourceFileInfo directly.
                                                        CompressorFileInfo compressedInfo = new CompressorFileInfo()
                                                        {
                                                            SourceFileInfo = sourceFileInfo,
                                                            sOriginalFilePath = fsiInfo.FullName,
                                                            bIsBlockLevel = true,
                                                            bIsBlockLevelRSync = true,
                                                            bIsBlockSource = true,
                                                            bUseThisFileCost = false
                                                        };

                                                        
                                                        _ICompressorBackupPlugin.vProcessFile(compressedInfo, srcFilePath, true, out bAborted,
                                                                                              _ColdStorageVal);

                                                        if (bAborted)
                                                        {
                                                            _BlManager.RemoveDeltaResidues(fsiInfo.FullName, false);

                                                            File.Delete(srcFilePath);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Unlike the VSS branch, xdelta is tried on every
                                                    // block-level file here, with no IsUseXdeltaOnFile
                                                    // check first.
                                                    string outputFilePath = string.Empty;

                                                    vSendXDeltaOPorogress(fsiInfo.FullName);
                                                    // Success, ErrFailFindBase and ErrStartNewVersion
                                                    // are handled below. Any other code throws at 772.
                                                    xdeltaManager.ErrorCodes xDRetVal = _BlManager.DoxDelta(fsiInfo.FullName, out outputFilePath);

                                                    if (xDRetVal == xdeltaManager.ErrorCodes.Success)
                                                    {
                                                        string srcFilePath = string.Empty;
                                                        // Named like the VSS branch: the hash of the delta
                                                        // output path plus the source extension.
                                                        srcFilePath = Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(outputFilePath) + Path.GetExtension(fsiInfo.FullName));

                                                        var sourceFileInfo = new FileInfo(outputFilePath);

                                                        CompressorFileInfo compressedInfo = new CompressorFileInfo()
                                                                                                {
                                                                                                    SourceFileInfo =
                                                                                                        sourceFileInfo,
                                                                                                    sOriginalFilePath
                                                                                                        =
                                                                                                        fsiInfo.
                                                                                                        FullName,
                                                                                                    bIsBlockLevel
                                                                                                        = true,
                                                                                                    bIsBlockSource
                                                                                                        = false,
                                                                                                    sCustomExtension
                                                                                                        = ".zxd",
                                                                                                    bUseThisFileCost = true,
                                                                                                    nFileCost = sourceFileInfo.Length
                                                                                                };

                                                      
                                                        _ICompressorBackupPlugin.vProcessFile(compressedInfo, srcFilePath, true, out bAborted,
												                                  _ColdStorageVal);

                                                        if (bAborted)
                                                        {
                                                            // Here an aborted delta removes residues with the
                                                            // flag set to true before deleting the cache file.
                                                            _BlManager.RemoveDeltaResidues(fsiInfo.FullName, true);
                                                            File.Delete(srcFilePath);
                                                        }
                                                    }
                                                    else if (xDRetVal == xdeltaManager.ErrorCodes.ErrFailFindBase ||
                                                             xDRetVal == xdeltaManager.ErrorCodes.ErrStartNewVersion)
                                                    {
                                                        string srcFilePath = string.Empty;
                                                        // In this branch the base's cache name keeps the
                                                        // source extension after the path hash.
                                                        srcFilePath = Path.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory, HashGenerator.sComputeHashForString(fsiInfo.FullName) + Path.GetExtension(fsiInfo.FullName));
                                                        string baseFilePath = xdeltaManager.GetBaseFilePath(fsiInfo.FullName);
                                                        baseFilePath = Path.Combine(Directory.GetParent(baseFilePath).FullName, Path.GetFileNameWithoutExtension(baseFilePath));

                                                        _BlManager.RemoveDeltaResidues(fsiInfo.FullName, false);
                                                             
                                                        string bFilePath = string.Empty;

                                                        // The CES setting picks which compressor overload
                                                        // builds the base.
                                                        var isCesEnabled = Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;

                                                        // CES off passes the FileSystemInfo. CES on passes
                                                        // the full path as both source and volume path,
                                                        // because there is no snapshot here.
                                                        if (isCesEnabled == false)
                                                        {                                                                
                                                            bFilePath = _ICompressorBackupPlugin.vProcessFile(fsiInfo,
                                                                                                              baseFilePath, false, out bAborted, 
												                                              _ColdStorageVal, true);
                                                        }
                                                        else
                                                        {                                                                
                                                            bFilePath = _ICompressorBackupPlugin.vProcessFile(fsiInfo.FullName, fsiInfo.FullName,baseFilePath , false, out bAborted, 
												                                              _ColdStorageVal, true);
                                                        }

                                                        // As in the VSS branch, the base is compressed only
                                                        // after a completed copy that returned a path.
                                                        if (!bAborted && !String.IsNullOrEmpty(bFilePath))
                                                        {
                                                            var sourceFileInfo = new FileInfo(bFilePath);

                                                            CompressorFileInfo compressedInfo = new CompressorFileInfo()
                                                            {
                                                                SourceFileInfo = sourceFileInfo,
                                                                sOriginalFilePath = fsiInfo.FullName,
                                                                bIsBlockLevel = true,
                                                                bIsBlockSource = true
                                                            };

                                                            
                                                            _ICompressorBackupPlugin.vProcessFile(compressedInfo, srcFilePath, true, out bAborted,
                                                                                              _ColdStorageVal);
                                                        }

                                                        if (bAborted)
                                                        {
                                                            _BlManager.RemoveDeltaResidues(fsiInfo.FullName, false);

                                                            File.Delete(srcFilePath);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        throw new Exception("Differential backup failed for file: " + fsiInfo.FullName);
                                                    }
                                                }

                                                // A completed block-level pass is marked Processed
                                                // before the common accounting at 797.
                                                if (!bAborted) // file processed
                                                {
                                                    oBckup.enumFileStatus = BackupItemStatus.Processed;
                                                }

                                            }
                                            else
                                            {
                                                // Non-block-level files are hashed from the live
                                                // file.
                                                _IHashGeneratorPlugin.vProcessFile(fsiInfo, string.Empty, false,
                                                                           out bAborted, _ColdStorageVal);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            CoreStaticMembers.ologger.LogToFile("Failed to calculate File hash", GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Exception);
                                            CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Exception);
                                            // Reports the failure for this path with
                                            // ErrCompressWithfile, in the same way as the VSS
                                            // branch.
                                            _IHashGeneratorPlugin_FileProcessingCompletedEvent(fsiInfo.FullName,
                                                                            DalvoniaSharedLib.DalvoniaErrorCodes.ErrCompressWithfile, true);
                                        }
                                    }

                                    // Runs for every path that left bAborted false, whether block
                                    // level, plain hash or a caught failure.
                                    if (!bAborted)
                                    {
                                        // nConsumedFilesCount counts files handed to processing in
                                        // this run.
                                        nConsumedFilesCount++;
                                        // Takes one slot of oDeDupTempLimitSemaphore per file.
                                        // Another thread must release slots, or this call blocks
                                        // when the limit is reached.
                                        oDeDupTempLimitSemaphore.WaitOne();
                                        // When the cache is over its limit, the thread waits until
                                        // the uploader sets eventCahcelimitReached, so the cache
                                        // cannot grow without bound.
                                        if (bBackupCachelimitReached(true))
                                        {
                                            CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... waiting for empty the cache by Uploader ", GenieLog.LogActionStatus.Information);
                                            // Waits with no timeout. The backup stalls here until
                                            // the uploader signals.
                                            eventCahcelimitReached.WaitOne();
                                            CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... continue Backup", GenieLog.LogActionStatus.Information);
                                        }
                                        // The item is marked Processed again after accounting,
                                        // which also covers the plain-hash path that has no
                                        // earlier mark.
                                        oBckup.enumFileStatus = BackupItemStatus.Processed;

                                    }
                                    #endregion
                                }
                            }
                            else
                            {                                    

                                // Counts pending metadata files: *.gsxml in the cache and dedup
                                // folders, and *._gsxml in the dedup temp folder. All must be zero
                                // before a run can finish.
                                int FileCacheCount = new DirectoryInfo(CoreStaticMembers.oSettings.BackupCacheFolderPath).GetFiles("*.gsxml").Length;
                                int DeDupCacheCount = new DirectoryInfo(CoreStaticMembers.oSettings.DeDupTempFolderPath).GetFiles("*.gsxml").Length;
                                int DeDupTempCacheCount_gsmlCount = new DirectoryInfo(CoreStaticMembers.oSettings.DeDupTempFolderPath).GetFiles("*._gsxml").Length;
                                int BackupCacheTotalbackupFilesCount = new DirectoryInfo(CoreStaticMembers.oSettings.BackupCacheFolderPath).GetFiles("*.*").Length;

                             
                                
                                bool bundledFileHashAvailable = false;

                                // && binds tighter than ||, so a run finishes when all counts are
                                // zero, the list is empty, has skipped entries or held only
                                // skipped items, and the list limit is not reached.
                                // bundledFileHashAvailable alone can also allow it.
                                if (FileCacheCount == 0 && DeDupCacheCount == 0  &&
                                    DeDupTempCacheCount_gsmlCount == 0 
                                    && ( (m_backupList.GetCount() == 0 || DicSkippedFiles.Count > 0 || (bSkipped && m_backupList.GetCount() != 0)) && m_backupList.bBackupListLimitReached == false )
                                    || bundledFileHashAvailable)
                                {
                                    // If the list drained while population is still running, the
                                    // state goes to scanning. After a 1 second sleep, the inner
                                    // loop is left, and the outer loop dumps the list and tries
                                    // again.
                                    if (bPopulationFinished == false)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes but still scanninng  ... bPopulationFinished  :" + bPopulationFinished, GenieLog.LogActionStatus.Information);

                                        bProcessingStarted = false;
                                        vSendGenericUIProgress(DalvoniaSharedLib.BackupProgressState.BackupScanning);
                                        Thread.Sleep(1000);
                                        break;
                                    }

                                    // From here the run is complete. The flags return to their
                                    // idle values before the next-run time is set.
                                    bBackupManagerFinished = true;
                                    bProcessingStarted = false;
                                    bRunBackupNow = false;
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run ", GenieLog.LogActionStatus.Information);
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nCachCount  :" + FileCacheCount, GenieLog.LogActionStatus.Information);
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nDeDupCount :" + DeDupCacheCount, GenieLog.LogActionStatus.Information);
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nDeDupCount_gsml :" + DeDupTempCacheCount_gsmlCount, GenieLog.LogActionStatus.Information);
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , BackupListCount  :" + m_backupList.GetCount(), GenieLog.LogActionStatus.Information);
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , DicSkippedFiles.Count " + DicSkippedFiles.Count, GenieLog.LogActionStatus.Information);
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , bPopulationFinished " + bPopulationFinished, GenieLog.LogActionStatus.Information);
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , m_backupList.bBackupListLimitReached " + m_backupList.bBackupListLimitReached, GenieLog.LogActionStatus.Information);
                                   
                                    // Hybrid transactions are committed and the list is saved to
                                    // disk before the idle wait, so a crash while idle loses
                                    // neither.
                                    CheckCommitHybridTransactions();									

                                    if (m_backupList != null)
                                    {
                                        m_backupList.DumpToDisk();
                                    }

                                    // The finish time becomes the base for the next interval.
                                    dtiBackupFinishTime = DateTime.Now;
                                    // With interval mode on, the next run is the finish time plus
                                    // dSettingsInterval in milliseconds. Otherwise it is read from
                                    // the Windows task scheduler.
                                    if (oSettings._Configurations.EnableBackupInterval)
                                    {
                                        // For example, a finish at 14:00 with an interval of
                                        // 3600000 ms gives a next run at 15:00.
                                        dtiNextBackupTime = dtiBackupFinishTime.AddMilliseconds(dSettingsInterval);

                                        // Guards against a next time already in the past, such as
                                        // a non-positive interval, by counting from the current
                                        // time instead.
                                        if (DateTime.Now > dtiNextBackupTime)
                                        {
                                            dtiNextBackupTime = DateTime.Now.AddMilliseconds(dSettingsInterval);
                                        }
                                    }
                                    else
                                    {
                                        dtiNextBackupTime = Scheduler.WindowsTaskScheduler.StartBackupInstance.dtiGetWindowsSchedulerNextRun();
                                    }

                                    // The snapshot is stopped and disposed, so no VSS snapshot
                                    // stays held while the worker is idle.
                                    AbortVSS();

                                    // The manager is rebuilt under VssInstanceLock. The next run
                                    // then gets a fresh instance with the logger and the event
                                    // handler attached.
                                    lock (VssInstanceLock)
                                    {
                                        if (_VSSManager != null)
                                        {
                                            //Dispose Snapshot and clear extension list.                                            
                                            _VSSManager.DisposeSnapshot();

                                            // The handler is removed from the old instance before
                                            // it is released, so that instance no longer calls
                                            // back into this object.
                                            _VSSManager.CreatingVssSnapshtEvent -= _VSSManager_CreatingVssSnapshtEvent;

                                            _VSSManager = null;

                                            _VSSManager = VSSSnapshotManager.GetInstance();
                                            _VSSManager.SetLog(CoreStaticMembers.ologger);
                                            _VSSManager.CreatingVssSnapshtEvent += _VSSManager_CreatingVssSnapshtEvent;
                                        }
                                    }
                                    // The last backup date and overlay state are saved before the
                                    // UI is told the worker is waiting.
                                    vSaveLastBackupDate();                                        
                                    bScanningStarted = false;
                                    bBackupManagerWaiting = true;
                                    CoreStaticMembers.oIconOverlayhandler.vSaveOverLayStateToDisk();
                                    vSendGenericUIProgress(DalvoniaSharedLib.BackupProgressState.BackupWaiting);

                                    // Files that failed or were skipped during this run are handed
                                    // back to the main list so the next run retries them.
                                    vAddSkippedFilesToMainBackupList();

                                    // Wait 1 second for incoming signal to run the backup again. If received, fall out of the loop
                                    while (!eventRunBackupNow.WaitOne(1000))
                                    {
                                        // AbortSpeedCalculation is called once per second while
                                        // idle, so the speed readout does not keep reporting a
                                        // finished transfer.
                                        AbortSpeedCalculation();
                                    }
                                    vSendGenericUIProgress(DalvoniaSharedLib.BackupProgressState.BackupOnProcess);
                                    // Once woken, the inner loop ends through the break below, and
                                    // the outer loop starts the next run.
                                    bBackupManagerWaiting = false;
                                  
                                }

                                // Reached for every null item, whether or not the run finished.
                                // Control leaves the inner loop.
                                break;
                            }

                            // In paused mode an aborted file is retried. Moving the index back
                            // makes GetAt return the same position on the next pass.
                            if (bBackupManagerPaused)
                            {
                                if (bAborted)
                                {
                                    nCurrentIndex--;
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            // Any exception for an item ends up here. The item is removed from the
                            // list and recorded as skipped, instead of ending the worker thread.
                            CoreStaticMembers.ologger.LogException("BackpManager --- DoBackup Exception :: ", ex);

                            if (fsiInfo != null && m_backupList != null)
                            {
                                // The entry is removed before it is re-queued, so a failing file
                                // is not fetched again within this run.
                                m_backupList.RemoveEntry(fsiInfo);
                                
                                // A fresh FileInfo and NotProcessed status are stored, so the
                                // retry starts from the file's current state.
                                BackupItem cur = new BackupItem(new FileInfo(fsiInfo.FullName), BackupItemStatus.NotProcessed);

                                // Keyed by the lower-cased path, so a repeated failure for the
                                // same file replaces its earlier entry rather than adding a second
                                // one.
                                DicSkippedFiles[fsiInfo.FullName.ToLower()] = new SkippedItems(cur, PendingReason.FailedCopy);
                            }
                        }

                        // A null item means the list is drained, so the inner loop ends even after
                        // an exception.
                        if (fsiInfo == null)
                            break;
                    }


                    // The list is saved to disk after each drain or scanning pause, so progress
                    // survives a restart.
                    if (m_backupList != null)
                    {
                        m_backupList.DumpToDisk();
                    }
				    
                    // Completed hybrid work is committed on every outer pass, followed by a 1
                    // second pause before fetching again.
                    CheckCommitHybridTransactions();
                    Thread.Sleep(1000);
                }

                // Runs once more after an abort, so work finished before the abort is still
                // committed.
                CheckCommitHybridTransactions();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackpManager --- DoBackup Exception :: " + ex.Message, GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Exception);
                // Failures outside the per-item handler are reported to listeners as
                // ErrBackupThreadAccessViolation, with the exception message.
                SendEvent_ErrorOccured(DalvoniaSharedLib.DalvoniaErrorCodes.ErrBackupThreadAccessViolation, ex.Message);
            }

            // Reached after an abort or an outer exception. The cleanup below always runs before
            // the thread ends.
            CoreStaticMembers.ologger.LogToFile("BackpManager --- DoBackup END :: ", GenieLog.LogActionStatus.Information);
            // Stops speed calculation and VSS first, then disposes any snapshot still held by the
            // current manager.
            AbortSpeedCalculation();
            AbortVSS();

            // The same lock as elsewhere, so disposal cannot overlap with another thread's use of
            // _VSSManager.
            lock (VssInstanceLock)
            {
                if (_VSSManager != null)
                {
                    //Dispose Snapshot and clear extension list.                 
                    _VSSManager.DisposeSnapshot();
                }
            }
            
        }

    }
}

using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using GenieLog;
using DalvoniaSharedLib;
using Dalvonia.CommonTypes;

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        #region Worker

        /// <summary>
        /// The worker body: one DoBackup for the life of the worker. DoBackup returns only on abort.
        /// </summary>
        private void OnBackupManager_DoWork(object sender, DoWorkEventArgs e)
        {
            dtiBackupStartTime = DateTime.Now;
            CoreStaticMembers.ologger.LogToFile("BackupManager ... OnBackupManager_DoWork ... worker started", LogActionStatus.Normal, LogActionType.Passive);
            DoBackup();
        }

        #endregion

        #region Control

        /// <summary>
        /// Pauses the run (bPauseOnly) or ends it. bAbort tells a hard abort from a soft one, which
        /// the status timer reads. Ending the run stops the online timers and the upload handler and
        /// releases every wait the worker may be in, so DoBackup sees the abort flag and returns.
        /// </summary>
        public void Stop(bool bAbort, bool bPauseOnly)
        {
            CoreStaticMembers.ologger.LogToFile("BackupManager ... Stop ... bAbort: " + bAbort + " bPauseOnly: " + bPauseOnly, LogActionStatus.Normal, LogActionType.Passive);
            bBackupManagerResumed = false;

            // The plugins stop at their next buffer and report the file as aborted, so it is
            // processed again after the resume.
            if (_IHashGeneratorPlugin != null)
                _IHashGeneratorPlugin.vPause();
            if (_ICompressorBackupPlugin != null)
                _ICompressorBackupPlugin.vPause();

            if (bPauseOnly)
            {
                // The worker and the dedup handler block on mrePauseEvent until Resume.
                bBackupManagerPaused = true;
                mrePauseEvent.Reset();
                return;
            }

            bBackupManagerAborted = true;
            bBackupManagerAbortedStatus = bAbort;
            bBackupManagerSoftAbortedStatus = !bAbort;
            bBackupManagerPaused = false;

            vEnableOnlineTimers(false);
            vAbortOnlineHandlers();

            // Every wait of DoBackup: the pause event, the run signal (first run and end-of-run
            // wait), the populator start, the cache limit and the DeDupTemp slots.
            mrePauseEvent.Set();
            eventRunBackupNow.Set();
            if (oFilesPopulator != null)
                oFilesPopulator.MrePopulaterStart.Set();
            if (eventCahcelimitReached != null)
                eventCahcelimitReached.Set();
            try
            {
                oDeDupTempLimitSemaphore.Release();
            }
            catch (SemaphoreFullException)
            {
            }

            if (m_backupList != null)
                m_backupList.DumpToDisk();
        }

        /// <summary>
        /// Undoes Stop: clears the pause or the abort, resumes the plugins and the online timers,
        /// starts the worker again when the abort ended it, and lets the run go on at once.
        /// </summary>
        public void Resume(bool bFromUser, bool bForce)
        {
            CoreStaticMembers.ologger.LogToFile("BackupManager ... Resume ... bFromUser: " + bFromUser + " bForce: " + bForce, LogActionStatus.Normal, LogActionType.Passive);
            if (!bBackupManagerPaused && !bBackupManagerAborted && !bForce)
                return;

            if (_IHashGeneratorPlugin != null)
                _IHashGeneratorPlugin.vResume();
            if (_ICompressorBackupPlugin != null)
                _ICompressorBackupPlugin.vResume();

            bBackupManagerPaused = false;
            bBackupManagerResumed = true;
            mrePauseEvent.Set();

            if (bBackupManagerAborted)
            {
                // The aborted worker is let finish before a new one starts.
                while (BackgroundBackup.IsBusy)
                    Thread.Sleep(100);

                // The new run clears the backup cache as it starts: a file taken before the stop
                // is taken again unless its descriptor waits in DeDupTemp for the dedup check.
                PendingReason reason;
                for (int i = 0; i < m_backupList.GetCount(); i++)
                {
                    BackupItem oItem = m_backupList.GetAt(i, out reason);
                    if (oItem == null)
                        continue;
                    string sGSXML = Path.Combine(CoreStaticMembers.oSettings.DeDupTempFolderPath, HashGenerator.sComputeHashForString(oItem.fsiFile.FullName) + Path.GetExtension(oItem.fsiFile.FullName));
                    if (!File.Exists(sGSXML + ".gsxml") && !File.Exists(sGSXML + "._GSxml"))
                        oItem.enumFileStatus = BackupItemStatus.NotProcessed;
                }

                bBackupManagerAborted = false;
                bBackupManagerAbortedStatus = false;
                bBackupManagerSoftAbortedStatus = false;
                vEnableOnlineTimers(true);

                eventRunBackupNow.Reset();
                BackgroundBackup.RunWorkerAsync();
                eventRunBackupNow.Set();
            }

            vResumeOnlineHandlers(bForce);
        }

        /// <summary>
        /// Starts the upload handler again when it is not running and the backup cache holds
        /// descriptors (or bForce), and a dedup check when DeDupTemp holds descriptors. While
        /// bShouldStartOMForUpload is set (no upload yet since the run started, or since a stop)
        /// the run starts the upload on its first compressed file, after it has cleared the cache.
        /// </summary>
        private void vResumeOnlineHandlers(bool bForce)
        {
            if (bBackupManagerAborted)
                return;

            bool bUploadPending = new DirectoryInfo(CoreStaticMembers.oSettings.BackupCacheFolderPath).GetFiles("*.gsxml").Length > 0;
            if ((bForce || bUploadPending) && !bShouldStartOMForUpload && (oUploadThread == null || !oUploadThread.IsAlive))
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ... vResumeOnlineHandlers ... starting upload", LogActionStatus.Normal, LogActionType.Passive);
                vStartOnlineManagerUploadThread();
            }

            if (new DirectoryInfo(CoreStaticMembers.oSettings.DeDupTempFolderPath).GetFiles("*.gsxml").Length > 0)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ... vResumeOnlineHandlers ... starting dedup check", LogActionStatus.Normal, LogActionType.Passive);
                vStartOnlineManagerCheckDeDupThread();
            }
        }

        /// <summary>
        /// The upload is ended through the OM (also when the OM is paused) and waited for, so the
        /// OM has saved its state when Stop returns; the next upload or dedup builds fresh handlers.
        /// </summary>
        private void vAbortOnlineHandlers()
        {
            Thread oThread = oUploadThread;
            OnlineHandlerBase oHandler = oUploadOnlineHandler;
            if (oThread != null && oThread.IsAlive)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ... aborting the upload handler", LogActionStatus.Normal, LogActionType.Passive);
                oHandler.vAbort();
                oThread.Join();
            }
            oUploadThread = null;
            oUploadOnlineHandler = null;
            bShouldStartOMForUpload = true;
            oCheckDeDupOnlineHandler = null;
            bShouldStartOMForCheckDeDup = true;
        }

        private void vEnableOnlineTimers(bool bEnabled)
        {
            foreach (System.Timers.Timer oTimer in new System.Timers.Timer[] { oGlobalDeDupTimer, oOnlineRenameTimer, oOnlineDeleteTimer, CheckUploadArchiveTimer })
            {
                if (oTimer != null)
                    oTimer.Enabled = bEnabled;
            }
        }

        private void SendEvent_ErrorOccured(DalvoniaErrorCodes enumErrorCode, string sErrorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("BackupManager ... Error: " + enumErrorCode + " ... " + sErrorMessage, LogActionStatus.FAILURE, LogActionType.Error);
            BackupManagerErrorOcurredEvent(enumErrorCode, sErrorMessage);
        }

        #endregion

        #region VSS

        /// <summary>
        /// ForceVSS for the forced-VSS extensions; SkipFile when a process holds the file open for
        /// writing; otherwise DoNotUseVSS.
        /// </summary>
        internal VSSError EnableVSSForFile(string sFilePath)
        {
            string sExt = Path.GetExtension(sFilePath).ToLower();
            lock (extensionsLock)
            {
                if (!string.IsNullOrEmpty(sExt) && aForcedVSSExtensions.Contains(sExt))
                    return VSSError.ForceVSS;
            }
            if (bIsOpenForWriting(sFilePath))
            {
                CoreStaticMembers.ologger.LogToFile("EnableVSSForFile ... file is open for writing: " + sFilePath, LogActionStatus.Sluggish, LogActionType.Passive);
                return VSSError.SkipFile;
            }
            return VSSError.DoNotUseVSS;
        }

        /// <summary>
        /// On Windows an open that denies writers fails while a writer holds the file. Mono does not
        /// enforce share modes, so there the open files of the processes (/proc/pid/fd, with the
        /// access mode in /proc/pid/fdinfo) are read as well.
        /// </summary>
        private static bool bIsOpenForWriting(string sFilePath)
        {
            try
            {
                using (new FileStream(sFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                }
            }
            catch (IOException ex)
            {
                return !(ex is FileNotFoundException || ex is DirectoryNotFoundException);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            if (!Directory.Exists("/proc/self/fd"))
                return false;

            string sFullPath = Path.GetFullPath(sFilePath);
            foreach (string sProcess in Directory.GetDirectories("/proc"))
            {
                try
                {
                    foreach (string sFd in Directory.GetFileSystemEntries(Path.Combine(sProcess, "fd")))
                    {
                        if (JunctionPoint.GetTarget(sFd, false) != sFullPath)
                            continue;
                        // flags: is octal; the low two bits are O_WRONLY (1) or O_RDWR (2).
                        foreach (string sLine in File.ReadAllLines(Path.Combine(sProcess, "fdinfo", Path.GetFileName(sFd))))
                        {
                            if (sLine.StartsWith("flags:") && (Convert.ToInt32(sLine.Substring(6).Trim(), 8) & 3) != 0)
                                return true;
                        }
                    }
                }
                catch (Exception)
                {
                    // Processes that end, or whose files cannot be read, are passed over.
                }
            }
            return false;
        }

        /// <summary>
        /// Drops the snapshot of this run, if one is being made or held.
        /// </summary>
        private void AbortVSS()
        {
            lock (VssInstanceLock)
            {
                if (_VSSManager != null)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupManager ... AbortVSS", LogActionStatus.Normal, LogActionType.Passive);
                    _VSSManager.DisposeSnapshot();
                }
            }
        }

        private void ReloadExtensionsList()
        {
            // Both lists are read from Settings.xml again on each run, so a changed list applies
            // from the next run.
            lock (extensionsLock)
            {
                aForcedVSSExtensions = oSettings.GetForcedVSSExts();
                aBLExtensions = oSettings.GetForcedBlockLevelExts();
            }
        }

        #endregion
    }
}

/*
 * Starts a backup run and then keeps the backup state in step with file-system changes reported by
 * the watcher. Start wires the compressor and hash plugins, chooses by scan type whether to run
 * the files populator or to mark the scan as already complete, launches the background backup
 * worker, and only then creates the watcher, the periodic timers and the per-run counters. The
 * watcher handlers feed creations, renames and deletions into the shared backup list, the
 * versioning manager, the icon overlay handler and the renamed and deleted lists held on this
 * instance. The cache-limit check compares the cache's file count and size against limits taken
 * from settings and from free disk space.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Ionic.Zip;
using GenieLog;
using DalvoniaSharedLib;
using DalvoniaWatcher;
using Dalvonia;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using Dalvonia.Versioning;
using Dalvonia.VSSManager;
using Timer = System.Timers.Timer;

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        #region Public Methodes
        /// <summary>
        /// Starts Backup Process including:
        /// 1- Files & Folders Scan Population in BackupList DB 
        /// 2- dynamic loop to process not-backedup files
        /// </summary>

        public void Start(ScanType scanType)
        {

            // A new shell notify handler is created on every Start and stored in the shared static
            // members. Its interval of 20000 is 20 seconds if read as milliseconds, as the timers
            // below are.
            CoreStaticMembers.oShellNotifyHandler = new ShellNotifyHandler();
            CoreStaticMembers.oShellNotifyHandler.ShellNotifyTimeInterval = 20000;
            CoreStaticMembers.oShellNotifyHandler.vStartShellNotifyHandler();


            //Reset the event at begining
            oFilesPopulator.MrePopulaterStart.Reset();

            // The compressor and hash plugins are set up the same way: four event handlers, then
            // their XML settings, then the streaming-rules extension dictionary from the current
            // include handler. Both plugins share that same dictionary object.
            _ICompressorBackupPlugin.BakupPluginErrorOcurredEvent += _ICompressorBackupPlugin_BakupPluginErrorOcurredEvent;
            _ICompressorBackupPlugin.FileProcessingCompletedEvent += _ICompressorBackupPlugin_FileProcessingCompletedEvent;
            _ICompressorBackupPlugin.ReportedProgressEvent += _ICompressorBackupPlugin_ReportedProgressEvent;
            _ICompressorBackupPlugin.ReportedSpeedEvent += _ICompressorBackupPlugin_ReportedSpeedEvent;
            _ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
            _ICompressorBackupPlugin.DicStreamingRulesExtensionsTypes = oCurrentIncludeHandler.DicStreamRulesExtensions;
            _IHashGeneratorPlugin.BakupPluginErrorOcurredEvent += _IHashGeneratorPlugin_BakupPluginErrorOcurredEvent;
            _IHashGeneratorPlugin.FileProcessingCompletedEvent += _IHashGeneratorPlugin_FileProcessingCompletedEvent;
            _IHashGeneratorPlugin.ReportedProgressEvent += _IHashGeneratorPlugin_ReportedProgressEvent;
            _IHashGeneratorPlugin.ReportedSpeedEvent += _IHashGeneratorPlugin_ReportedSpeedEvent;
            _IHashGeneratorPlugin.bSetSettings(xdoc_HashGeneratorPluginSettings);
            _IHashGeneratorPlugin.DicStreamingRulesExtensionsTypes = oCurrentIncludeHandler.DicStreamRulesExtensions;
            // Cleared before the scan choice below. Only the ScanType.None branch that skips
            // scanning sets it back to true within Start.
            bPopulationFinished = false;
            try
            {
                // Any parse failure and any value of zero or less fall back to 10000. For example,
                // "abc" gives 10000, "-5" gives 10000 and "25000" gives 25000.
                MaximumAllowedCacheCount = long.Parse(Settings.GetInstance().GetValue("AppConfig:MaxCacheCount", Settings.SettingsType.Dynamic));

                if (MaximumAllowedCacheCount <= 0)
                    MaximumAllowedCacheCount = 10000;
            }
            catch (Exception)
            {
                MaximumAllowedCacheCount = 10000;
            }


            // The backup list is kept across calls to Start and is created only the first time.
            if (m_backupList == null)
            {
                m_backupList = new BackupList();
            }

            try
            {
                // A failure while cleaning the cache folders is logged and does not stop the
                // start-up.
                CleanCacheFolders();
            }

            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed cleaning cache folders", e);
            }

            CoreStaticMembers.ologger.LogToFile("Checking scan options: " + scanType);

            // Continue reloads the saved list and scans. Reset discards the dump data and scans
            // without loading. None reloads the list and scans only if there has never been a
            // successful scan or the interval has run out. Any other value starts no scan and
            // leaves MrePopulaterStart reset.
            switch (scanType)
            {
                case ScanType.Continue:
                    if (!m_backupList.LoadFromDisk())
                    {
                        CoreStaticMembers.ologger.LogError("Failed loading backup list from disk");
                    }
                    oFilesPopulator.Start(true);
                    bScanningStarted = true;
                    vSendGenericUIProgress(BackupProgressState.Searching);
                    break;

                case ScanType.Reset:

                    // Reset never calls LoadFromDisk, so the scan starts from what the in-memory
                    // list holds after DeleteDumpData.
                    m_backupList.DeleteDumpData();
                    oFilesPopulator.Start(true);
                    bScanningStarted = true;
                    vSendGenericUIProgress(BackupProgressState.Searching);
                    break;

                case ScanType.None:
                    if (!m_backupList.LoadFromDisk())
                    {
                        CoreStaticMembers.ologger.LogError("Failed loading backup list from disk");
                    }

                    CoreStaticMembers.ologger.LogToFile("Last success scan: " + Settings.GetInstance()._Configurations.LastSuccessScan.ToLongDateString());
                    // DateTime.MinValue stands for no recorded successful scan, so a full scan is
                    // always forced in that case.
                    if (Settings.GetInstance()._Configurations.LastSuccessScan == DateTime.MinValue)
                    {
                        oFilesPopulator.Start(true);
                        bScanningStarted = true;
                        vSendGenericUIProgress(BackupProgressState.Searching);

                    }
                    else
                    {
                        var bForceIsStarted = false;
                        if (Settings.GetInstance()._Configurations.EnableBackupInterval) //start scan only in case of time intervals
                        {
                            CoreStaticMembers.ologger.LogToFile("Checking scan interval");
                            // The elapsed time is measured from UtcNow. The interval in minutes
                            // becomes milliseconds: 1440 minutes gives 86,400,000 ms.
                            var dMilliSeconds = ((DateTime.UtcNow) - oSettings._Configurations.LastSuccessScan).TotalMilliseconds;
                            var dSettingsInterval = oSettings._Configurations.FullScanInterval * 60 * 1000; // mins to mills

                            CoreStaticMembers.ologger.LogToFile("Milliseconds since last scan: " + dMilliSeconds);
                            CoreStaticMembers.ologger.LogToFile("Scan Interval in milliseconds: " + dSettingsInterval);

                            // Example: a last scan 25 hours ago gives 90,000,000 ms, which is more
                            // than 86,400,000, so the scan is forced. A value of zero or less,
                            // meaning a last-scan time at or after now, also forces a scan.
                            if (dMilliSeconds > dSettingsInterval || dMilliSeconds <= 0)
                            {

                                CoreStaticMembers.ologger.LogToFile("Forcing scanner");
                                //we too missed the time let's start scanner again to check new files and such
                                oFilesPopulator.Start(true);
                                bScanningStarted = true;
                                vSendGenericUIProgress(BackupProgressState.Searching);
                                bForceIsStarted = true;

                            }
                        }
                        // Reached when the backup interval is disabled or has not yet run out. The
                        // populator start event is set so that anything waiting on it carries on,
                        // and the flags are set as if population had finished before the
                        // scanner-completed event is raised.
                        if (bForceIsStarted == false)
                        {
                            CoreStaticMembers.ologger.LogToFile("No scan will occur");
                            //fake a successful scan
                            this.oFilesPopulator.MrePopulaterStart.Set();
                            this.bScanningStarted = false;
                            this.bPopulationFinished = true;
                            MainScannerCompletedEvent();
                        }
                    }
                    break;
            }
            try
            {
                // If starting the worker throws, Start returns here. The watcher, the timers, the
                // counter resets and the network subscription below are then never set up for this
                // call.
                BackgroundBackup.RunWorkerAsync();
            }
            catch (Exception)
            {
                return;
            }

            //start watcher
            oWatcher = new DalvoniaWatcher.DalvoniaWatcher();

            // The four handlers are registered only when the watcher is enabled, but vStartWatcher
            // below is called in either case.
            if (Settings.GetInstance().EnableWatcher())
            { //only these handlers need to be registered when watcher is enabled
                oWatcher.eventFileChanged += oWatcher_eventFileChanged;
                oWatcher.eventFolderChanged += oWatcher_eventFolderChanged;
                oWatcher.eventFileDeleted += oWatcher_eventFileDeleted;
                oWatcher.eventDriveConected += oWatcher_eventDriveConected;
            }

            oWatcher.vStartWatcher(CoreStaticMembers.oSettings.DataXMLFilePath,
                CoreStaticMembers.oSettings.AutoExcludeXMLFilePath, false);

            //end watcher
            if (this.oSendUIStatus != null)
            {
                // The earlier UI status timer is stopped and dropped before a new one is made, so
                // a second Start does not leave two one-second timers running.
                this.oSendUIStatus.Stop();
                this.oSendUIStatus = null;
            }
            // A System.Timers.Timer raises Elapsed on thread-pool threads. The handler can
            // therefore run at the same time as watcher events and the background worker.
            this.oSendUIStatus = new Timer();
            this.oSendUIStatus.Interval = 1000;
            this.oSendUIStatus.Elapsed += new ElapsedEventHandler(oSendUIStatus_Elapsed);
            this.oSendUIStatus.Enabled = true;
            // Created unsignaled. bBackupCachelimitReached resets it whenever a limit is hit.
            this.eventCahcelimitReached = new ManualResetEvent(false);

            // The rename and delete timers both fire every 5000 ms. Each is created anew on every
            // Start.
            oOnlineRenameTimer = new Timer();
            oOnlineRenameTimer.Interval = 5000;
            oOnlineRenameTimer.Elapsed += oRenameTimer_Elapsed;
            oOnlineRenameTimer.Enabled = true;


            oOnlineDeleteTimer = new Timer();
            oOnlineDeleteTimer.Interval = 5000;
            oOnlineDeleteTimer.Elapsed += oDeleteTimer_Elapsed;
            oOnlineDeleteTimer.Enabled = true;

            // The check interval is in minutes and defaults to 60. A conversion failure or a value
            // of zero or less also gives 60.
            int interval = 60; //default 60 minutes
            try
            {
                interval = Convert.ToInt32(Settings.GetInstance().GetValue("AppConfig:ArchiveUploadCheckMins", Settings.SettingsType.Dynamic));
            }
            catch (Exception)
            {
                interval = 60;
            }

            if (interval <= 0)
                interval = 60;

            CheckUploadArchiveTimer = new Timer();
            // Example: 15 minutes gives 900,000 ms. The product is computed in int, so it stays in
            // range only up to 35791 minutes.
            CheckUploadArchiveTimer.Interval = interval * 60 * 1000; //converted minutes to miliseconds
            CheckUploadArchiveTimer.Elapsed += OnCheckUploadArchive;
            CheckUploadArchiveTimer.Enabled = true;




            // Per-run counters start at zero for each Start.
            nConsumedFilesCount = 0;
            nUploadedCountPerBackupRun = 0;

            // Release semaphore (nMaxEntriesSize - 1) times
            oDeDupTempLimitSemaphore.Release(nMaxEntriesSize - 1);

            if (oSettings._Configurations.EnableBackupInterval) //set next backup
            {
                // The next backup is due one interval after the last backup finished. If that
                // moment has already passed, it is set one interval from now instead. Example:
                // finished at 10:00 with a one-hour interval, and now 12:30, gives 11:00, which
                // has passed, so 13:30. This uses the dSettingsInterval field, not the local of
                // the same name in the ScanType.None branch.
                dtiNextBackupTime = dtiBackupFinishTime.AddMilliseconds(this.dSettingsInterval);
                if ((System.DateTime.Now) > dtiNextBackupTime)
                {
                    dtiNextBackupTime = (System.DateTime.Now).AddMilliseconds(dSettingsInterval);
                }

            }

            // Skipped files and all three abort flags are cleared, so an abort from an earlier run
            // does not carry into this one.
            DicSkippedFiles.Clear();
            this.bBackupManagerAbortedStatus = false;
            this.bBackupManagerSoftAbortedStatus = false;
            this.bBackupManagerAborted = false;

            // Setting the check time to now means a bBackupCachelimitReached(true) call within 30
            // seconds of Start returns false without checking. The size stays 0 here, because
            // vGetChachCountAndSize only recounts files.
            dtiLastCacheCheckTime = DateTime.Now;
            this.lBackupCacheSize = 0;
            this.nBackupCacheFilesCount = 0;
            vGetChachCountAndSize();

            try
            {
                // Failing to subscribe to network address changes is logged and otherwise ignored.
                NetworkChange.NetworkAddressChanged +=
                    new NetworkAddressChangedEventHandler(NetworkAvailabilityChanged);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed registering for network change events");
                CoreStaticMembers.ologger.LogException("Exception message: ", e);
            }
        }

        /// <summary>
        /// Forwards window messages about device changes to the watcher. They are dropped until
        /// Start has created the watcher.
        /// </summary>
        public void vHandleDeviceChange(ref Message m)
        {
            if (oWatcher != null)
                oWatcher.vHandleDriveChange(ref m);
        }

        /// <summary>
        /// Points the compressor at the backup cache directory, reapplies its settings and reloads
        /// the global settings. Any exception is swallowed, including the NullReferenceException
        /// raised when the XML node is missing.
        /// </summary>
        public void vChangeBackupCacheDestination()
        {
            try
            {
                xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText = oSettings._DalvoniaPaths.BackupCacheDirectory;
                _ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
                CoreStaticMembers.oSettings.nLoadGlobalSettings("MainLog.txt");
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Sets the compressor's destination folder and encryption password. With a CES destination
        /// it uses a folder on the CES drive and the CES password. Otherwise it uses the local
        /// backup cache and the online encryption password, or an empty string when that password
        /// is null.
        /// </summary>
        public void vResetCompressorBackupDestination(bool bIsCESDestination)
        {
            string sCESDrive = string.Empty;
            if (bIsCESDestination)
            {
                Settings Instance = Settings.GetInstance();
                string sAppName = Instance._brandingVars.IsBranded ? Instance._brandingVars.ProductName : "Dalvonia";
                // Example: CESDrive E: with no branding gives E:\Dalvonia, with HDGUID as a
                // subfolder beneath it.
                sCESDrive = Path.Combine(oSettings._DalvoniaCESConfig.CESDrive + "\\" + sAppName, CoreStaticMembers.oCSHandler.HDGUID);
                CoreStaticMembers.ologger.LogToFile("BackupManager... vResetCompressorBackupDestination ... CESDrive : " + oSettings._DalvoniaCESConfig.CESDrive, LogActionStatus.Normal, LogActionType.Passive);
                try
                {
                    // A failure to create the folder is ignored, and its path is still written
                    // into the plugin settings.
                    Directory.CreateDirectory(sCESDrive);
                }
                catch (Exception)
                {
                }
            }

            string sCESPassword = oSettings._DalvoniaCESConfig.CESPass;
            string sEncryptionPWD = string.Empty;

            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText = (bIsCESDestination) ? sCESDrive : oSettings._DalvoniaPaths.BackupCacheDirectory;

            // IsEncrypted follows only whether the online encryption password is null, in both the
            // CES and the local branch.
            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText = ((oSettings._OnlineSettings.EncryptionPassword == null) ? "False" : "True");
            if (bIsCESDestination)
                sEncryptionPWD = sCESPassword;
            else
            {
                if (oSettings._OnlineSettings.EncryptionPassword == null)
                    sEncryptionPWD = string.Empty;
                else
                    sEncryptionPWD = oSettings._OnlineSettings.EncryptionPassword;
            }
            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText = sEncryptionPWD;
            _ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);

            // The handler's file password is kept equal to the password just written into the
            // compressor settings.
            CoreStaticMembers.oCSHandler.FilesEncryptionPWD = sEncryptionPWD;

        }

        /// <summary>
        /// Returns true, and logs it, only while the hard abort flag is set. The soft abort flag is
        /// not consulted here.
        /// </summary>
        private bool bCheckForAbortStatus()
        {
            if (bBackupManagerAborted)
            {
                CoreStaticMembers.ologger.LogToFile("BackupScheduler... bCheckForAbortStatus ...  Backup is Aborted", LogActionStatus.Normal, LogActionType.Passive);
                return true;
            }
            return false;
        }

        private bool bBackupCachelimitReached(bool bWaitforMinute)
        {
            try
            {
                // With CES enabled the cache is never reported full, and dtiLastCacheCheckTime is left
                // unchanged.
                if (oSettings._DalvoniaCESConfig.CESEnabled)
                {
                    return false;
                }

                // With bWaitforMinute set, a call within 30 seconds of the last real check reports
                // false without looking. dtiLastCacheCheckTime moves only when a check is actually made,
                // so skipped calls never push the next check back.
                if (bWaitforMinute)
                    if ((System.DateTime.Now - dtiLastCacheCheckTime) <= new TimeSpan(0, 0, 30))
                        return false;

                dtiLastCacheCheckTime = System.DateTime.Now;
                long lCacheMaximumAllowedSize = 0;
                // The size limit is the smaller of 43 GiB and half the free space on the cache
                // drive. Example: 20 GiB free gives a 10 GiB limit, and 100 GiB free gives 43 GiB.
                // The trailing L makes the final multiply long, and the int part before it,
                // 45,088,768, fits.
                long lFreeSpaceOnDisk = new DriveInfo(System.IO.Path.GetPathRoot(CoreStaticMembers.oSettings.BackupCacheFolderPath)).AvailableFreeSpace;
                if (lFreeSpaceOnDisk > (43 * 1024 * 1024 * 1024L))  //  if free space on disk > 43 GB
                {
                    lCacheMaximumAllowedSize = 43 * 1024 * 1024 * 1024L; //limit set to 43 GB
                }

                else
                {
                    // will use half of the free space on disk
                    lCacheMaximumAllowedSize = lFreeSpaceOnDisk / 2;
                }

                // Reaching either limit, size or file count, is enough. The event is reset so that
                // anything waiting on it blocks until it is set again.
                if (lBackupCacheSize >= lCacheMaximumAllowedSize || nBackupCacheFilesCount >= MaximumAllowedCacheCount)
                {
                    CoreStaticMembers.ologger.LogToFile("bBackupCachelimitReached ..... FilesCount " + nBackupCacheFilesCount, LogActionStatus.Sluggish, LogActionType.Passive);
                    CoreStaticMembers.ologger.LogToFile("bBackupCachelimitReached ..... lBackupCacheSize " + lBackupCacheSize, LogActionStatus.Sluggish, LogActionType.Passive);
                    eventCahcelimitReached.Reset();

                    return true;
                }

                return false; ;
            }
            catch
            {
                // Any failure, such as a drive that cannot be read, reports the limit as not
                // reached.
                return false;
            }
        }

        /// <summary>
        /// Counts the files directly in the cache folder, not in subfolders, that do not have the
        /// .gsxml extension. It adds to the current count rather than replacing it, which is why
        /// Start zeroes the count first. An error ends the count early and keeps what was counted
        /// so far.
        /// </summary>
        private void vGetChachCountAndSize()
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(CoreStaticMembers.oSettings.BackupCacheFolderPath);

                FileInfo[] BackupCachefiles = di.GetFiles();
                foreach (FileInfo fiBackupCacheFile in BackupCachefiles)
                {
                    if (fiBackupCacheFile.Extension != ".gsxml")
                    {
                        Interlocked.Increment(ref nBackupCacheFilesCount);
                    }
                }
            }
            catch
            {

            }
        }


        /// <summary>
        /// A drive root has no parent, so delete events for a root are skipped. If building the
        /// DirectoryInfo throws, bIsRoot stays false and the event is processed.
        /// </summary>
        private void oWatcher_eventFileDeleted(DeleteChangeEvent oFileDeleteEventParam)
        {
            CoreStaticMembers.ologger.LogToFile("Deleted File Event From Watcher : " + oFileDeleteEventParam.Path, LogActionStatus.Sluggish, LogActionType.Passive);
            bool bIsRoot = false;

            try
            {
                var folder = new DirectoryInfo(oFileDeleteEventParam.Path.FullName);

                if (folder.Parent == null)
                {
                    bIsRoot = true;
                }
            }
            catch (Exception)
            {
            }

            if (bIsRoot)
            {
                CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileDeleted ..... skipping  Deleted event  ....  file Path  ::: " + oFileDeleteEventParam.Path.FullName, LogActionStatus.Sluggish, LogActionType.Passive);
                return;
            }

            try
            {
                // Blocks this watcher thread until the backup list signals that bulk processing is
                // over.
                m_backupList.eventWaitForBulkProcessing.WaitOne();//wait untill backup list finished bulk scan then save this deleted file
                m_backupList.RemoveEntry(oFileDeleteEventParam.Path);

                // A non-null result is recorded as one deleted file. A null result is handled as a
                // folder, whose tracked children are collected from the cached versioning records.
                var deletedFile = CoreStaticMembers.oVersioningManager.HandleDeletedItems(oFileDeleteEventParam.Path.FullName, false);

                if (deletedFile != null)
                {
                    lstWatcherDeletedFiles.Add(deletedFile);
                }
                else
                {
                    var lstChildPaths = new List<String>();

                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        // Trimming before adding the separator keeps exactly one separator: both
                        // "C:\Docs" and "C:\Docs\" become "C:\Docs\".
                        string sDeletedFolder = oFileDeleteEventParam.Path.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        foreach (var record in CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
                        {
                            // This is a case-insensitive prefix match over the deleted folder's
                            // path with its separator, so it picks up every record under that
                            // folder and none of a sibling whose name starts the same.
                            if (string.Compare(sDeletedFolder.ToLower(), 0, record.Value.m_sItemFullPath.ToLower(), 0, sDeletedFolder.Length, true) == 0)
                            {
                                lstChildPaths.Add(record.Value.m_sItemFullPath);
                                CoreStaticMembers.ologger.LogToFile("Add file to Deleted items  : " + record.Value.m_sItemFullPath + "  because it child of the watcher folder Path :::  " + oFileDeleteEventParam.Path.FullName, LogActionStatus.Sluggish, LogActionType.Passive);
                            }
                        }
                    }

                    if (lstChildPaths.Count > 0)
                    {
                        // All children are removed from versioning in one call. Then one
                        // DeletedFile for the folder itself is queued, keyed by the hash of its
                        // network-normalised path in both of its first two fields.
                        CoreStaticMembers.oVersioningManager.RemoveMultiItems(lstChildPaths);

                        // Example: "\\srv\share\Old" is normalised to "NETWORK/srv/share/Old"
                        // before hashing.
                        var _sHash = HashGenerator.sComputeHashForString(FixNetworkPathPath(oFileDeleteEventParam.Path.FullName)).ToString();
                        lstWatcherDeletedFiles.Add(new DeletedFile(_sHash, _sHash, 0, 0, "", 0, 0, 0));
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ... oWatcher_eventFileDeleted ..... Exception  " + ex.Message, LogActionStatus.Sluggish, LogActionType.Active);

            }

        }

        /// <summary>
        /// Rescans every search directory that lives on the connected drive. The drive arrives in
        /// OldPath and is compared case-insensitively with each directory's root, so a drive of
        /// "E:\" matches a search directory of "E:\Photos".
        /// </summary>
        private void oWatcher_eventDriveConected(FolderChangeEvent oChangeEventParam)
        {
            try
            {
                List<string> spaths = new List<string>();
                foreach (string path in this.m_searchDirectories.Keys)
                {
                    if (Directory.GetDirectoryRoot(path).ToLower() == oChangeEventParam.OldPath.ToString().ToLower())
                    {
                        spaths.Add(path);
                    }
                }

                // A single set of scan options, with the exclusions, global rules and the
                // non-local-drive setting, is shared by every SearchDir started below.
                Scanner.ScanOptions _ScanOption = new Scanner.ScanOptions();
                _ScanOption.CreateExcludedPathsList();
                _ScanOption.AddGlobalRules(_autoExcludeAndFiltersPaths);
                _ScanOption.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;

                foreach (string path in spaths)
                {
                    SearchDir searchDir = new SearchDir(path, this.m_backupList);
                    searchDir.oScanOption = _ScanOption;
                    searchDir.StartSearching(false);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ... oWatcher_eventDriveConected ..... Exception  " + ex.Message, LogActionStatus.Sluggish, LogActionType.Active);

            }
        }

        /// <summary>
        /// Entries are keyed by the hash of the latest new path, so a chain of renames collapses
        /// into one pair from the first old path to the latest new path. Example: A to B adds a key
        /// of hash(B) with old A and new B. Then B to C finds hash(B), sets new to C, counts a
        /// second hit and moves the entry to key hash(C), still with old A. The lock covers the
        /// whole update, children included.
        /// </summary>
        private void AddRenamedObjectToList(string newPath, string oldPath, bool isFolder = false)
        {

            lock (_lstWatcherRenamedFiles)
            {
                if (isFolder)
                {
                    // Both paths of a folder go through PathHelper.AddBS before they are hashed
                    // and compared, so the keys and prefix checks below use that form.
                    newPath = PathHelper.AddBS(newPath);
                    oldPath = PathHelper.AddBS(oldPath);
                }

                CoreStaticMembers.ologger.LogToFile("Adding renamed path to list: " + oldPath + " new path: " + newPath);

                //Get hashes of the paths
                var oldPathHash = HashGenerator.sComputeHashForString(oldPath);
                var newPathHash = HashGenerator.sComputeHashForString(newPath);


                RenameObject renamedPath = null;
                //Check if the old path is existing in the list

                if (_lstWatcherRenamedFiles.TryGetValue(oldPathHash, out renamedPath))
                {
                    //If it exists, update it with the new paths info
                    CoreStaticMembers.ologger.LogToFile("Old path found, updating entry");
                    renamedPath.lastRenameTime = DateTime.Now;
                    renamedPath.renamedPath.sNewFilePath = newPath;
                    renamedPath.HitsDetected += 1;
                    CoreStaticMembers.ologger.LogToFile("Rename object updated#### Old path: " + renamedPath.renamedPath.sOldFilePath + " new path: " + renamedPath.renamedPath.sNewFilePath);
                    //Remove the path because it needs to have the new hash to be changed.
                    _lstWatcherRenamedFiles.Remove(oldPathHash);
                    _lstWatcherRenamedFiles[newPathHash] = renamedPath;
                }
                else
                {
                    //If doesn't exist, add it to the list as a new object
                    renamedPath = new RenameObject();
                    renamedPath.renamedPath = new RenamedPath();
                    renamedPath.renamedPath.sNewFilePath = newPath;
                    renamedPath.renamedPath.sOldFilePath = oldPath;
                    renamedPath.firstRenameTime = renamedPath.lastRenameTime = DateTime.Now;
                    renamedPath.HitsDetected = 1;
                    _lstWatcherRenamedFiles[newPathHash] = renamedPath;
                    CoreStaticMembers.ologger.LogToFile("Rename object added#### Old path: " + renamedPath.renamedPath.sOldFilePath + " new path: " + renamedPath.renamedPath.sNewFilePath);
                }

                //Check Children of the folder because the folder has been renamed
                if (isFolder)
                {
                    // Changes are collected here first and applied after the loop, because
                    // changing a Dictionary while enumerating it throws InvalidOperationException.
                    var updatedFolders = new Dictionary<ulong, RenameObject>();

                    foreach (var folder in _lstWatcherRenamedFiles)
                    {
                        var newFilePath = folder.Value.renamedPath.sNewFilePath;
                        // An entry counts as a child when its new path starts with the old folder
                        // path, compared without regard to case, and is longer than it.
                        if (string.Compare(newFilePath, 0, oldPath, 0, oldPath.Length, true) == 0 && newFilePath.Length != oldPath.Length) //  if this file is child of the renamed folder
                        {
                            var updatedFolder = folder.Value;
                            //Replace old and new path in each child folder
                            updatedFolder.renamedPath.sNewFilePath = updatedFolder.renamedPath.sNewFilePath.Replace(oldPath, newPath);
                            updatedFolder.renamedPath.sOldFilePath = updatedFolder.renamedPath.sOldFilePath.Replace(oldPath, newPath);
                            updatedFolder.lastRenameTime = DateTime.Now;
                            // Each updated child's first rename time is put 10 seconds ahead of
                            // now.
                            updatedFolder.firstRenameTime = DateTime.Now.AddSeconds(10);
                            updatedFolders[folder.Key] = updatedFolder;
                        }
                    }

                    foreach (var folder in updatedFolders)
                    {
                        var _updatedFolder = folder.Value;
                        var _newPathHash = HashGenerator.sComputeHashForString(_updatedFolder.renamedPath.sNewFilePath);
                        _lstWatcherRenamedFiles.Remove(folder.Key);
                        _lstWatcherRenamedFiles[_newPathHash] = _updatedFolder;
                        CoreStaticMembers.ologger.LogToFile("child object updated#### Old path: " + _updatedFolder.renamedPath.sOldFilePath + " new path: " + _updatedFolder.renamedPath.sNewFilePath);
                    }
                    updatedFolders.Clear();
                }
            }
        }

        /// <summary>
        /// A folder rename is recorded in the rename list and the versioning manager before
        /// overlays and backup-list paths are updated. A newly created folder is scanned at once
        /// with fresh scan options.
        /// </summary>
        private void oWatcher_eventFolderChanged(FolderChangeEvent oChangeEventParam)
        {

            if (oChangeEventParam.Event == EventChangeType.Renamed) // for folder renaming
            {
                CoreStaticMembers.ologger.LogToFile("Folder rename event received by backup manager");

                RenamedPath oRenamedPath = new RenamedPath();
                oRenamedPath.sNewFilePath = oChangeEventParam.NewPath.FullName;
                oRenamedPath.sOldFilePath = oChangeEventParam.OldPath.FullName;


                AddRenamedObjectToList(oRenamedPath.sNewFilePath, oRenamedPath.sOldFilePath, true);

                CoreStaticMembers.oVersioningManager.HandleRenamedItems(oChangeEventParam.OldPath.FullName, oChangeEventParam.NewPath.FullName, true);

                try
                {

                    if (CoreStaticMembers.oIconOverlayhandler != null)
                    {
                        CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oChangeEventParam.NewPath.FullName,
                            IconOverLyStatus.OLS_FOLDER_INCLOUD);
                    }

                    // Filled with paths under the new folder. Each one's old path is rebuilt by
                    // removing the new folder prefix and one separator and combining the rest with
                    // the old folder. Example: "D:\New\a\b.txt" with an old folder of "D:\Old"
                    // gives "D:\Old\a\b.txt".
                    var lstPopulatedFiles = new List<string>();
                    CoreStaticMembers.oIconOverlayhandler.UpdateRemovedDirectoriesOverlay(
                        oChangeEventParam.NewPath.FullName, ref lstPopulatedFiles);

                    foreach (var sPaths in lstPopulatedFiles)
                    {
                        var OldFilePath = Path.Combine(oChangeEventParam.OldPath.FullName,
                            sPaths.Remove(sPaths.IndexOf(oChangeEventParam.NewPath.FullName),
                                oChangeEventParam.NewPath.FullName.Length + 1));

                        // UpateEntryPath takes the new path first and the old path second, here
                        // and in the file rename branch.
                        m_backupList.UpateEntryPath(sPaths, OldFilePath, PendingReason.NotBackedUp);
                        // The overlay state is read from the old path and copied onto the new one.
                        var eFileStatus = CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(OldFilePath);
                        CoreStaticMembers.ologger.LogToFile(
                            "oWatcher_eventFileChanged ..... Renamed file .... Old file Path State ::: " + eFileStatus,
                            LogActionStatus.Sluggish, LogActionType.Passive);
                        CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sPaths, eFileStatus);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("oWatcher_eventDriveConected .....  Exception ::: " + ex.Message,
                        LogActionStatus.Sluggish, LogActionType.Passive);
                }
            }

            else if (oChangeEventParam.Event == EventChangeType.NewCreation)
            {
                Scanner.ScanOptions _ScanOption = new Scanner.ScanOptions();
                _ScanOption.CreateExcludedPathsList();
                _ScanOption.AddGlobalRules(_autoExcludeAndFiltersPaths);
                _ScanOption.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;

                // For a creation event the folder to scan is taken from OldPath.
                SearchDir searchDir = new SearchDir(oChangeEventParam.OldPath.ToString(), this.m_backupList);
                searchDir.oScanOption = _ScanOption;
                searchDir.StartSearching(false);

            }
         
            
        }

        /// <summary>
        /// A created or updated file is queued only when the versioning manager says a backup is
        /// needed. The populated count rises only when AddEntry returns true. The first such event
        /// sets the populator start event, and bPopulatorEventSet keeps later events from setting
        /// it again.
        /// </summary>
        private void oWatcher_eventFileChanged(FileChangeEvent oChangeEventParam)
        {
            if (oChangeEventParam.Event == EventChangeType.NewCreation || oChangeEventParam.Event == EventChangeType.Updated)
            {
                if (CoreStaticMembers.oVersioningManager.IsBackupNeeded(oChangeEventParam.OldPath.FullName))
                {
                    if (m_backupList.AddEntry(oChangeEventParam.OldPath, false, PendingReason.NotBackedUp))
                    {
                        oFilesPopulator.nPopulatedCount++;
                    }
                    if (!bPopulatorEventSet)
                    {
                        if (oFilesPopulator != null)
                        {
                            oFilesPopulator.MrePopulaterStart.Set();
                        }
                        bPopulatorEventSet = true;
                    }
                }
            }
            else if (oChangeEventParam.Event == EventChangeType.Renamed)
            {
                bool bIsOldPathRoot = false;
                bool bIsNewPathRoot = false;

                try
                {
                    var oldfolder = new DirectoryInfo(oChangeEventParam.OldPath.FullName);
                    var newFolder = new DirectoryInfo(oChangeEventParam.NewPath.FullName);

                    if (oldfolder.Parent == null)
                    {
                        bIsOldPathRoot = true;
                    }

                    if (newFolder.Parent == null)
                    {
                        bIsNewPathRoot = true;
                    }
                }
                catch (Exception)
                {
                }

                // Renames where either path is a drive root are ignored. If building the
                // DirectoryInfo objects throws, both flags stay false and the rename is processed.
                if (bIsOldPathRoot || bIsNewPathRoot)
                {
                    CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileChanged ..... skipping  Renamed event  .... Old file Path  ::: " + oChangeEventParam.OldPath.FullName + " New File Path : " + oChangeEventParam.NewPath.FullName, LogActionStatus.Sluggish, LogActionType.Passive);
                    return;
                }

                // The backup list, the rename list, the versioning manager and the overlay are all
                // updated before the block-level base file is looked at.
                m_backupList.UpateEntryPath(oChangeEventParam.NewPath.FullName, oChangeEventParam.OldPath.FullName, PendingReason.NotBackedUp);

                RenamedPath oRenamedPath = new RenamedPath();
                oRenamedPath.sNewFilePath = oChangeEventParam.NewPath.FullName;
                oRenamedPath.sOldFilePath = oChangeEventParam.OldPath.FullName;

                AddRenamedObjectToList(oRenamedPath.sNewFilePath, oRenamedPath.sOldFilePath);

                CoreStaticMembers.oVersioningManager.HandleRenamedItems(oChangeEventParam.OldPath.FullName, oChangeEventParam.NewPath.FullName, false);

                var eFileStatus = CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(oChangeEventParam.OldPath.FullName);
                CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileChanged ..... Renamed file .... Old file Path State ::: " + eFileStatus, LogActionStatus.Sluggish, LogActionType.Passive);
                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oChangeEventParam.NewPath.FullName, eFileStatus);

                // Path.GetExtension includes the dot. For an extension in the forced block-level
                // list, the file's xdelta base file is moved to the base path of the new name.
                // Example: renaming "a.docx" to "b.docx" moves the base file of "a.docx" when
                // ".docx" is listed.
                var _extension = Path.GetExtension(oRenamedPath.sOldFilePath);

                if (!string.IsNullOrEmpty(_extension))
                {
                    var _lstFilterExts = oSettings.GetForcedBlockLevelExts();
                    if (_lstFilterExts.Contains(_extension))
                    {
                        var _oldBaseFilePath = xDeltaManager.xdeltaManager.GetBaseFilePath(oRenamedPath.sOldFilePath);
                        if (File.Exists(_oldBaseFilePath))
                        {
                            var _newBaseFilePath = xDeltaManager.xdeltaManager.GetBaseFilePath(oRenamedPath.sNewFilePath);
                            try
                            {
                                // File.Move throws if the target already exists. Any failure is
                                // logged and the base file stays at its old path.
                                File.Move(_oldBaseFilePath, _newBaseFilePath);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to rename base file in temp", LogActionStatus.Sluggish, LogActionType.Active);
                                CoreStaticMembers.ologger.LogToFile(string.Format("Failed to rename file from {0} to {1}", _oldBaseFilePath, _newBaseFilePath), LogActionStatus.Sluggish, LogActionType.Active);
                                CoreStaticMembers.ologger.LogToFile("Rename Exception: " + ex.Message, LogActionStatus.Sluggish, LogActionType.Active);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The order of the replacements matters: a double backslash is handled before single ones.
        /// Example: "\\srv\share\f" becomes "NETWORK/srv/share/f", and "C:\Docs" becomes "C:/Docs"
        /// and then "C/Docs".
        /// </summary>
        private string FixNetworkPathPath(string path)
        {
            path = path.Replace("\\\\", "NETWORK/").Replace("//", "NETWORK/").Replace("\\", "/").Replace(":", "");
            return path;
        }

        /// <summary>
        /// Forwards to the hybrid filters manager's Init. Start does not call it.
        /// </summary>
        public void InitializeHybridFiltersManager()
        {
            _hybridFiltersManager.Init();
        }
        #endregion
    }
}

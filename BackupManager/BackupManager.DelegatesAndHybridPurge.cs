/*
 * Frees room in the hybrid backup folder for an incoming file of a given size, and maps source
 * paths to where their hybrid copies are stored. PurgeHybridBackup runs entirely under PurgeLock
 * and may skip the work if a purge happened too recently. Otherwise it reuses a shared static DB
 * manager, reads every file record into a dictionary sorted by DateTime key, and checks that the
 * file could fit at all. It then deletes stored copies and their records in ascending key order
 * until the space and minimum-purge conditions are met. GetHybridPath locates each copy on disk
 * from its source path and flags.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using Ionic.Zip;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using DalvoniaSharedLib;
using Dalvonia.VSSManager;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        #region VariableDeclaration

        public enum AccessMode { Read, Write, ReadWrite };
        public enum VSSError { DoNotUseVSS, ForceVSS, SkipFile };
        private static int nMaxEntriesSize = 2000;

        private static DateTime lastReIndexProgressSent = DateTime.MinValue;
        /// <summary>
        /// Shared by every BackupManager instance. It is created lazily inside PurgeHybridBackup
        /// under DBLock and never set back to null here, so later calls reuse the same manager.
        /// </summary>
        private static Dalvonia.HybridBackup.HybridDBManager _hybridDB = null;
        #endregion

        #region "EventDelegates"

        public delegate void BackupManagerComplete();
        public delegate void BackupManagerProgress(BackupProgressInfo oProgreesInfo);
        public delegate void BackupManagerSendUIStatus(BackupStatus oBackupStatus);
        public delegate void BackupManagerErrorOcurred(DalvoniaErrorCodes enumErroCode, string sErrorMessage);
        public delegate void BackupManagerUserFlagsUpdated(int nFlags);
        public delegate void CheckCacheDelegate();
        public delegate void DeletedFilesFromWebRecieved(List<string> lstWebDeletedfiles);
        public delegate void ScannerCompleted();
        public delegate void HybridReindexProgressDelegate(int Precentage, long totalCount, long totalSize);

        #endregion

        #region PurgeHybridBackup
        /// <summary>
        /// Returns true when the caller may go on without purging: the DB file is missing, there
        /// are no records, or the recorded total is zero. It also returns true when enough space
        /// was freed. It returns false when throttled, when a drive query fails, when the file
        /// cannot fit even after deleting everything, when the run is aborted or paused, or when
        /// the records run out first.
        /// </summary>
        private bool PurgeHybridBackup(ulong currentFileSize)
        {
            // Holding PurgeLock for the whole method keeps two purges from deleting the same
            // copies or racing on lastPurgeDate.
            lock (PurgeLock)
            {
                CoreStaticMembers.ologger.LogToFile("Starting Purge Check (--Enter--)");

                Settings oSettings = Settings.GetInstance();
                oSettings.LoadHybridConfig();

                // MinValue means no purge has been recorded yet, so the time throttle is skipped
                // entirely.
                if (oSettings.hybridConfig.lastPurgeDate != DateTime.MinValue)
                {
                    CoreStaticMembers.ologger.LogToFile("Last Purge Time: " + oSettings.hybridConfig.lastPurgeDate.ToShortDateString() + " " + oSettings.hybridConfig.lastPurgeDate.ToShortTimeString());
                    int minPurgeHoursValue = 0;
                    try
                    {
                        // If the setting is missing or not numeric, the value stays 0 and
                        // nextPurgeTime equals lastPurgeDate, so the throttle never blocks.
                        // Example: last purge at 10:00 with a setting of 6 gives 16:00; a call at
                        // 12:00 returns false and the file is skipped.
                        minPurgeHoursValue = Convert.ToInt32(oSettings.GetValue("Hybrid:MinimumHoursBetweenPurges",Settings.SettingsType.Local));
                    }
                    catch (Exception) {}

                    DateTime nextPurgeTime = oSettings.hybridConfig.lastPurgeDate.AddHours(minPurgeHoursValue);
                    CoreStaticMembers.ologger.LogToFile("Next Time to Purge: " + nextPurgeTime.ToShortDateString() + " " + nextPurgeTime.ToShortTimeString());
                    if (DateTime.Now < nextPurgeTime)
                    {
                        CoreStaticMembers.ologger.LogToFile("Purge has already taken place within the time limit, no purge will be done and the file will be skipped");
                        return false;
                    }
                }

                CoreStaticMembers.ologger.LogToFile("Loading Hybrid DB");
                // The DB manager is created once, under DBLock, and reused across calls, even when
                // the DB file is later found missing.
                lock (DBLock)
                {
                    if (_hybridDB == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new DB Manager instance");
                        _hybridDB = new Dalvonia.HybridBackup.HybridDBManager(oSettings._DalvoniaPaths.HybridDBPath);
                    }
                }

                // Existence is checked after the manager is created, so a missing DB still leaves
                // _hybridDB set for later calls.
                if (!System.IO.File.Exists(oSettings._DalvoniaPaths.HybridDBPath))
                {
                    CoreStaticMembers.ologger.LogError("Could not find the hybrid backup DB at the specified path: " + oSettings._DalvoniaPaths.HybridDBPath);
                    return true;
                }

                _hybridDB.ConnectDB();
                _hybridDB.CheckInitWriters();

                ulong totalSize = 0;
                ulong purgedSize = 0;
                // Called before ReadFileInfo so the read follows the manager's forced commit of
                // its pending transactions.
                _hybridDB.ForceCommitTransactions(true);

                SortedDictionary<DateTime, Dalvonia.HybridBackup.HybridDBManager.HybridFileInfo> _allFiles;
                // A false return skips the whole purge and falls through to the error log below.
                if (_hybridDB.ReadFileInfo(out _allFiles, out totalSize))
                {
                    if (_allFiles == null || _allFiles.Count == 0)
                    {
                        CoreStaticMembers.ologger.LogToFile("No records were found in hybrid DB, NOTHING TO PURGE");
                        return true;
                    }

                    if (totalSize == 0)
                    {
                        CoreStaticMembers.ologger.LogToFile("Total hybrid backup size = 0, NOTHING TO PURGE");
                        return true;
                    }

                    CoreStaticMembers.ologger.LogToFile("Checking drive space");
                    ulong free_available_size = 0;

                    // In the UNC branch this root is used only in log messages; the local branch
                    // hands it to DriveInfo.
                    String hybridRoot = System.IO.Directory.GetDirectoryRoot(oSettings._Configurations.HybridBackupFolder);
                    if (Win32.PathIsUNC(oSettings._Configurations.HybridBackupFolder))
                    {
                        CoreStaticMembers.ologger.LogToFile("Hybrid path is UNC");
                        try
                        {                            
                            free_available_size = Win32.GetFreeSpaceFromPath(oSettings._Configurations.HybridBackupFolder);                            
                        }
                        catch (Exception exc)
                        {
                            CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                            CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", hybridRoot, exc.Message), exc);
                            return false;
                        }
                    }
                    else
                    {       
                        CoreStaticMembers.ologger.LogToFile("Hybrid path is not UNC");
                        if (String.IsNullOrEmpty(hybridRoot))
                        {
                            CoreStaticMembers.ologger.LogError("Could not determine hybrid drive root");
                            return false;
                        }

                        CoreStaticMembers.ologger.LogToFile("Checking available space for drive: " + hybridRoot);

                        try
                        {
                            DriveInfo drivesInfo = new DriveInfo(hybridRoot);
                            free_available_size = (ulong)drivesInfo.AvailableFreeSpace;
                        }
                        catch (Exception exc)
                        {
                            CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                            CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", hybridRoot, exc.Message), exc);
                            return false;
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile("End Checking drive space");

                    // Feasibility test: even deleting every recorded copy frees at most totalSize
                    // bytes. Example: 3 GB recorded plus 1 GB free cannot hold a 5 GB file, so the
                    // method returns false without deleting anything.
                    if (totalSize + free_available_size < currentFileSize)
                    {
                        CoreStaticMembers.ologger.LogError("The file will not fit the hybrid size even if we deleted all files");
                        return false;
                    }

                    ulong maxSize = 0;
                    if (oSettings._Configurations.LimitHybridBackupSize)
                    {
                        // The setting is cast to ulong before multiplying, so large gigabyte
                        // counts do not overflow int; 50 gives 53,687,091,200 bytes. When the
                        // limit is off, maxSize stays 0 and is never read.
                        maxSize = (ulong)oSettings._Configurations.HybridSizeinGB * (1024 * 1024 * 1024);
                    }

                    string minimumSize = oSettings.GetValue("Hybrid:MinimumSizeToPurgeGB", Settings.SettingsType.Local);
                    ulong minimumSizeToPurge = 0;
                    // An empty setting leaves the minimum at 0, so the first delete that makes
                    // room already satisfies the minimum.
                    if (!String.IsNullOrEmpty(minimumSize))
                    {
                        minimumSizeToPurge = Convert.ToUInt64(minimumSize);
                    }
                    // Converts the gigabyte setting to bytes, e.g. 2 becomes 2,147,483,648.
                    minimumSizeToPurge = minimumSizeToPurge * (1024 * 1024 * 1024);

                    CoreStaticMembers.ologger.LogToFile("Min purge size: " + minimumSize + " GB");

                    bool bDone = false;
                    CoreStaticMembers.ologger.LogToFile("Begin Purging files");

                    foreach (KeyValuePair<DateTime, Dalvonia.HybridBackup.HybridDBManager.HybridFileInfo> kvp in _allFiles)
                    {
                        // While reindexing, only a reindex abort stops the loop; otherwise a
                        // backup abort or pause stops it. Either way bDone is false, so the method
                        // returns false.
                        if ((this._bHybridReIndexStarted && this.IsHybridReindexingAborted()) || ((bBackupManagerAborted || bBackupManagerPaused) && !this._bHybridReIndexStarted))
                        {
                            bDone = false;
                            break;
                        }

                        CoreStaticMembers.ologger.LogToFile("Getting Hybrid path for: " + kvp.Value.Path);
                        Dalvonia.HybridBackup.HybridDBManager.HybridFileInfo fileInfo = kvp.Value;
                        // Records whose hybrid path comes back empty are left untouched in the DB
                        // and add nothing to the totals.
                        string sBackupFilePath = GetHybridPath(fileInfo.Path, fileInfo.Flags);
                        if (!String.IsNullOrEmpty(sBackupFilePath))
                        {
                            CoreStaticMembers.ologger.LogToFile("Hybrid Path: " + sBackupFilePath);
                            bool bDeleteSucceeded = true;
                            int nTries = 0;
                            CoreStaticMembers.ologger.LogToFile("Deleting file: " + sBackupFilePath);

                            bool bIsHybridFileExists = false;
                            if (System.IO.File.Exists(sBackupFilePath))
                            {
                                bIsHybridFileExists = true;
                                // Tries the delete up to five times and swallows exceptions.
                                // Success is judged only by the file no longer existing.
                                do
                                {
                                    try
                                    {
                                        System.IO.File.Delete(sBackupFilePath);
                                    }
                                    catch (Exception) { }
                                    bDeleteSucceeded = !System.IO.File.Exists(sBackupFilePath);
                                    nTries++;
                                } while (!bDeleteSucceeded && nTries < 5);
                            }

                            // When the copy was already absent from disk, bDeleteSucceeded stays
                            // true, so its stale record is still removed.
                            if (bDeleteSucceeded)
                            {
                                CoreStaticMembers.ologger.LogToFile("removing entry from DB: " + kvp.Value.Path);
                                _hybridDB.DeleteFile(kvp.Value.FileID);

                                // A removed record leaves the total; only a copy that really
                                // existed on disk counts as purged.
                                totalSize -= fileInfo.FileSize;
                                if (bIsHybridFileExists)
                                {
                                    purgedSize += fileInfo.FileSize;
                                }

                                if (oSettings._Configurations.LimitHybridBackupSize)
                                {
                                    // The first check keeps maxSize - totalSize from wrapping
                                    // below zero as unsigned. free_available_size is read again
                                    // after each delete, which frees space on the drive.
                                    // totalSize == 0 means every recorded copy is gone, which
                                    // overrides the minimum purge amount.
                                    free_available_size = GetHybridDriveFreeSpace();
                                    // Example with a 50 GB limit, 48 GB recorded and a 3 GB file:
                                    // only 2 GB of headroom remains, so purging continues. After a
                                    // 1 GB copy is removed, total is 47 GB and 3 GB of headroom
                                    // passes, provided the drive also has more than 3 GB free and
                                    // the minimum is met.
                                    if (totalSize < maxSize &&                  
                                        maxSize - totalSize >= currentFileSize &&
                                        free_available_size > currentFileSize &&
                                       (purgedSize >= minimumSizeToPurge || totalSize == 0 /*means purge all*/))
                                    {
                                        CoreStaticMembers.ologger.LogToFile("We have enough space, file will be taken to backup"); 
                                        bDone = true;
                                        break;                            
                                    }
                                }
                                else
                                {
                                    // Without a size limit, only the drive's free space and the
                                    // minimum purge amount decide. Free space is queried again
                                    // here the same way as the initial check.
                                    ulong free_available_size_local = 0;

                                    if (Win32.PathIsUNC(oSettings._Configurations.HybridBackupFolder))
                                    {
                                        try
                                        {
                                            free_available_size_local = Win32.GetFreeSpaceFromPath(oSettings._Configurations.HybridBackupFolder);
                                        }
                                        catch (Exception exc)
                                        {
                                            CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                                            CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", hybridRoot, exc.Message), exc);
                                            // This return happens after some records may already
                                            // be deleted. It skips the final commit and does not
                                            // save lastPurgeDate.
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            DriveInfo drivesInfo = new DriveInfo(hybridRoot);
                                            free_available_size_local = (ulong)drivesInfo.AvailableFreeSpace;
                                        }
                                        catch (Exception exc)
                                        {
                                            CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                                            CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", hybridRoot, exc.Message), exc);
                                            return false;
                                        }                                        
                                    }

                                    // Here free space exactly equal to the file size is enough;
                                    // the limited branch above requires strictly more.
                                    if (free_available_size_local >= currentFileSize)
                                    {
                                        if (purgedSize >= minimumSizeToPurge || totalSize == 0 /*means purge all*/)
                                        {
                                            bDone = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile("Purge Ended, Result: " + (bDone ? "Success" : "Failed"));

                    // Commits the record deletions made during the loop.
                    _hybridDB.ForceCommitTransactions(true);

                    // totalSize of zero means every record was removed, so the purge time is saved
                    // even when bDone is false. A run that stops early without emptying the DB
                    // saves no time, so the next call is not throttled.
                    if (bDone || totalSize == 0 /*means purge all*/)
                    {
                        oSettings.hybridConfig.lastPurgeDate = DateTime.Now;
                        oSettings.SaveHybridConfig();
                    }
                    return bDone;
                }
                CoreStaticMembers.ologger.LogError("Failed while purging files, could not read Files records");
                return false;
            }
        }
        #endregion

        #region GetHybridPath
        /// <summary>
        /// Builds the on-disk location of a file's hybrid copy by nesting its source path under
        /// HybridBackupFolder. Example: "C:\Users\a.txt" becomes "C\Users\a.txt" and then
        /// "&lt;HybridBackupFolder&gt;\C\Users\a.txt".
        /// </summary>
        public string GetHybridPath(string filePath, int Flags)
        {
            string sRelativeFilePath = filePath.Replace(":", "");
            // Collapses each doubled backslash into one, so a UNC source such as \\server\share\f
            // becomes \server\share\f before trimming.
            sRelativeFilePath = sRelativeFilePath.Replace("\\\\", "\\");
            // Leading separators must go, because Path.Combine returns the second argument alone
            // when it is rooted, which would place the copy outside the hybrid folder.
            sRelativeFilePath = sRelativeFilePath.TrimStart('\\', '/');

            string sBackupFilePath = Path.Combine(Settings.GetInstance()._Configurations.HybridBackupFolder, sRelativeFilePath);

            // A delta file that is not an rsync delta gets ".zxd". Compression is checked
            // afterwards, so a compressed delta ends in ".zxd.zip".
            if ((Flags & (int)FileFlags.FlagsNumbers.DeltaFile) == (int)FileFlags.FlagsNumbers.DeltaFile && (Flags & (int)FileFlags.FlagsNumbers.RSyncDelta) != (int)FileFlags.FlagsNumbers.RSyncDelta)
            {
                sBackupFilePath += ".zxd";
            }

            if (((int)FileFlags.FlagsNumbers.Compressed & Flags) == (int)FileFlags.FlagsNumbers.Compressed)
            {
                // Appended after any ".zxd" suffix, so the order of these two checks fixes the
                // final extension order.
                sBackupFilePath += ".zip";
            }

            return sBackupFilePath;
        }
        #endregion
    }
}

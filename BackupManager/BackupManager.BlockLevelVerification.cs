/*
 * Runs when the background backup worker finishes, and checks that the cold-storage flag on each
 * block-level file matches what the settings compute for it. On completion, any worker error is
 * logged and raised as a backup-failure event, then the completion flag is set and the
 * consumed-file count is logged. For verification, each mismatched file has its signature or base
 * file deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using GenieLog;

using DalvoniaSharedLib;
using Dalvonia.DeltaManagers;
using Dalvonia.xDeltaManager;
using Dalvonia.CommonTypes;
using Dalvonia;
using VSSManager;

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        private void OnBackupManager_Completed(object sender,
           RunWorkerCompletedEventArgs e)
        {

            if (e.Error != null)
            {
                // When the error has no inner exception, a placeholder exception is passed so the
                // logger still receives one.
                CoreStaticMembers.ologger.LogException("Error running backup: " + e.Error.Message + "\n" + e.Error.StackTrace,
                     e.Error.InnerException ?? new Exception("No Exception found"));
                BackupManagerErrorOcurredEvent((DalvoniaErrorCodes)DalvoniaErrorCodesEx.ZE_E_FAIL_BACKUP, e.Error.Message);

            }

            // Set whether or not the worker failed, so anything waiting on completion is released
            // in both cases.
            bBackupManagerCompleted = true;
            CoreStaticMembers.ologger.LogToFile("**************** Consumed   **************** ::: " + nConsumedFilesCount);
        }

        public void VerifyBlockLevelFilesStorage()
        {
            // Verify block level files in cold storage all are in 
                Dictionary<UInt64, VersioningInfo> blockLevelFiles;
                CoreStaticMembers.oVersioningManager.GetBlockLevelFiles(out blockLevelFiles);

                // A single validator built from the data XML path is shared by every file checked
                // in the loop.
                ColdStorageValidator coldVal = new ColdStorageValidator(Settings.GetInstance()._DalvoniaPaths.DataXMLPath);

                foreach (KeyValuePair<UInt64, VersioningInfo> oSingleFile in blockLevelFiles)
                {
                    VerifyBlockLevelSingleFileStorage(oSingleFile.Value, coldVal);
                }
        }

        public void VerifyBlockLevelSingleFileStorage(VersioningInfo info, ColdStorageValidator coldVal)
        {
            bool bFileMarkedAsColdStorage = (info.m_flags & (UInt64)VersionFlags.VF_IS_COLD_STORAGE) == (UInt64)VersionFlags.VF_IS_COLD_STORAGE;
            // A null validator makes every file count as not really cold storage.
            bool bIsReallyColdStorage = coldVal != null && coldVal.IsColdStorageFile(info.m_sItemFullPath);
            bool bIsShouldBeComputedAsColdStorageFile = Settings.ValidateColdStorageitem(bIsReallyColdStorage);

            // A mismatch in either direction triggers the deletion, e.g. marked cold but computed
            // not cold.
            if (bFileMarkedAsColdStorage != bIsShouldBeComputedAsColdStorageFile)
            {
                //RemoveLastValidSignature code

                string fullSignatureFilePath;

                // Files with the rsync flag use the rsync signature path; all others use the
                // xdelta base file path.
                if ((info.m_flags & (UInt64)VersionFlags.VF_RSYNC) == (UInt64)VersionFlags.VF_RSYNC)
                {
                    fullSignatureFilePath = RSyncManager.GetSignatureFilePath(info.m_sItemFullPath);
                }
                else
                {
                    fullSignatureFilePath = xdeltaManager.GetBaseFilePath(info.m_sItemFullPath);
                }
                
                // File.Delete does not throw when the file is already absent, but it does throw if
                // its directory is missing.
                File.Delete(fullSignatureFilePath);

            }
        }

     

    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dalvonia.CommonTypes;
using Dalvonia.DeltaManagers;
using Dalvonia.Versioning;
using Dalvonia.xDeltaManager;
using DalvoniaSharedLib;
using Xunit;

namespace Dalvonia.Tests
{
    public class BlockLevelTests : IDisposable
    {
        #region Engine as the start joins it

        private BackupManager.BackupManager m_oEngine;

        public void Dispose()
        {
            if (m_oEngine != null)
                m_oEngine.Stop(true, false);
        }

        /// <summary>
        /// A data folder backing up files/ (files/Pictures in cold storage) with the given engine,
        /// and the engine created as the start creates it.
        /// </summary>
        private BackupManager.BackupManager oNewEngine(string sBlockLevelType, out string sFolder)
        {
            sFolder = SettingsTests.sNewDataFolder();
            string sSettings = Path.Combine(sFolder, "Settings.xml");
            File.WriteAllText(sSettings, File.ReadAllText(sSettings)
                .Replace("<BlockLevelType>xDelta<", "<BlockLevelType>" + sBlockLevelType + "<")
                .Replace("<EnableColdStorage>False<", "<EnableColdStorage>True<"));
            File.WriteAllText(Path.Combine(sFolder, "Data.xml"), "<Data><Item path=\"files\" type=\"1\" exclude=\"0\" /><Item path=\"files/Pictures\" type=\"1\" exclude=\"0\" coldstorage=\"1\" /></Data>");
            Directory.CreateDirectory(Path.Combine(sFolder, "files", "Pictures"));
            Program.vInitStaticMembers(sFolder);
            // The worker must not post to the test's context, which would wait for it to end.
            SynchronizationContext.SetSynchronizationContext(null);
            BackupManager.BackupManager oEngine = m_oEngine = Program.oCreateBackupManager();
            oEngine.BackupManagerProgressEvent += info => { };
            oEngine.BackupManagerSendUIStatusEvent += status => { };
            oEngine.BackupManagerErrorOcurredEvent += (code, sMessage) => { };
            oEngine.BackupManagerCompleteEvent += () => { };
            oEngine.MainScannerCompletedEvent += () => { };
            oEngine.WebDeletedfilesRecievedEvent += lstFiles => { };
            oEngine.BackupManagerBackupManagerUserFlagsUpdatedEvent += nFlags => { };
            oEngine.CheckCache += () => { };
            oEngine.HybridReindexProgressEvent += (n, lCount, lSize) => { };
            return oEngine;
        }

        /// <summary>
        /// Runs the engine until the file's current version is recorded as uploaded; its flags.
        /// </summary>
        private ulong nUploadedFlags(string sFile)
        {
            ulong nKey = BackupManager.HashGenerator.sComputeHashForString(sFile);
            DateTime dtiEnd = DateTime.Now.AddSeconds(90);
            while (DateTime.Now < dtiEnd)
            {
                VersioningInfo oInfo;
                if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.TryGetValue(nKey, out oInfo) && oInfo.m_ModDate == File.GetLastWriteTimeUtc(sFile))
                    return oInfo.m_flags;
                m_oEngine.eventRunBackupNow.Set();
                Thread.Sleep(500);
            }
            throw new TimeoutException(sFile + " was not uploaded");
        }

        #endregion

        private static void vChange(string sFile)
        {
            using (FileStream fs = new FileStream(sFile, FileMode.Open))
            {
                fs.Seek(3 * 1024 * 1024, SeekOrigin.Begin);
                fs.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
            }
            File.SetLastWriteTimeUtc(sFile, DateTime.UtcNow.AddMinutes(1));
        }

        private static void vRun(string sProgram, params string[] sArrArguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo(sProgram, "\"" + string.Join("\" \"", sArrArguments) + "\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Theory]
        [InlineData("xDelta")]
        [InlineData("Rsync")]
        public void LargeBlockLevelFileIsSentAsBaseThenAsSmallDeltaThatRebuildsIt(string sType)
        {
            string sFolder;
            BackupManager.BackupManager oEngine = oNewEngine(sType, out sFolder);
            string sFile = Path.Combine(sFolder, "files", "disk.vhd");
            byte[] data = new byte[6 * 1024 * 1024];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(sFile, data);
            oEngine.Start(ScanType.Reset);

            // First run: the whole file goes as the base (BlockLevel, not DeltaFile), and the
            // base copy or the signature is kept under the job folder.
            Assert.Equal(32UL, nUploadedFlags(sFile) & 96);
            bool bRsync = sType == "Rsync";
            string sKept = bRsync ? RSyncManager.GetSignatureFilePath(sFile) : xdeltaManager.GetBaseFilePath(sFile);
            Assert.StartsWith(Settings.GetInstance()._DalvoniaPaths.JobFolder, sKept);
            Assert.True(File.Exists(sKept));

            // After a change: a small delta, recorded with the file's size, that the storage
            // keeps beside the base and that rebuilds the file from it.
            vChange(sFile);
            Assert.Equal(96UL, nUploadedFlags(sFile) & 96);
            string sDelta = bRsync ? new RSyncManager().GetDeltaFilePath(sFile) : sKept + ".xd3";
            Assert.InRange(new FileInfo(sDelta).Length, 1, 10000);
            Assert.Equal(data.Length, CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[BackupManager.HashGenerator.sComputeHashForString(sFile)].m_llSize);
            string sStored = Path.Combine(sFolder, "run", "Storage", sFile.TrimStart('/'));
            string sBase = Path.Combine(sFolder, "base"), sStoredDelta = Path.Combine(sFolder, "delta");
            File.WriteAllBytes(sBase, CompressorTests.byteArrUnzip(sStored, null));
            File.WriteAllBytes(sStoredDelta, CompressorTests.byteArrUnzip(sStored + ".zxd", null));
            string sRebuilt = Path.Combine(sFolder, "rebuilt");
            if (bRsync)
                vRun("rdiff", "patch", sBase, sStoredDelta, sRebuilt);
            else
                vRun("xdelta3", "-d", "-s", sBase, sStoredDelta, sRebuilt);
            Assert.Equal(File.ReadAllBytes(sFile), File.ReadAllBytes(sRebuilt));

            // Renamed, the file keeps its base and its delta in the storage.
            new Rename(new List<RenamedPath> { new RenamedPath { sOldFilePath = sFile, sNewFilePath = sFile + "2" } }).vSendOnlineHandlerRequest(new MachineInfo());
            Assert.Equal(File.ReadAllBytes(sBase), CompressorTests.byteArrUnzip(sStored + "2", null));
            Assert.Equal(File.ReadAllBytes(sStoredDelta), CompressorTests.byteArrUnzip(sStored + "2.zxd", null));
        }

        [Fact]
        public void VerifyDeletesTheBaseOrSignatureOfFilesWhoseColdStorageStateChanged()
        {
            string sFolder;
            BackupManager.BackupManager oEngine = oNewEngine("xDelta", out sFolder);
            string[] sArrFiles = { "files/Pictures/a.vhd", "files/Pictures/b.vhd", "files/c.vhd" };
            string[] sArrKept = new string[3];
            for (int i = 0; i < 3; i++)
            {
                // None is recorded as cold storage; a and b are under the cold-storage folder.
                // b is an rdiff file (its last version an rdiff delta).
                string sFile = Path.Combine(sFolder, sArrFiles[i]);
                sArrKept[i] = i == 1 ? RSyncManager.GetSignatureFilePath(sFile) : xdeltaManager.GetBaseFilePath(sFile);
                File.WriteAllText(sArrKept[i], "base");
                CoreStaticMembers.oVersioningManager.AddItem(sFile, DateTime.UtcNow, 4, 32 | (i == 1 ? 64 | 1024 : 0));
            }

            oEngine.VerifyBlockLevelFilesStorage();
            Assert.False(File.Exists(sArrKept[0]));
            Assert.False(File.Exists(sArrKept[1]));
            Assert.True(File.Exists(sArrKept[2]));
        }

        [Fact]
        public void MissingBaseAndFailingProgramsGiveErrorsAndResiduesGoAsAsked()
        {
            string sFolder = SettingsTests.sNewDataFolder();
            Program.vInitStaticMembers(sFolder);
            string sFile = Path.Combine(sFolder, "disk.vhd");
            File.WriteAllBytes(sFile, new byte[64 * 1024]);
            xdeltaManager oXManager = new xdeltaManager();
            string sOutput;

            // Base missing: a new version is started.
            Assert.Equal(BlockLevelManager.UseXdeltaOnFileReturnCodes.StartNewVersion, oXManager.IsUseXdeltaOnFile(sFile));
            Assert.Equal(xdeltaManager.ErrorCodes.ErrFailFindBase, oXManager.DoxDelta(sFile, out sOutput));
            Assert.Equal(string.Empty, sOutput);

            // xdelta3 fails on an unreadable volume path: no delta is left.
            string sBase = xdeltaManager.GetBaseFilePath(sFile);
            File.Copy(sFile, sBase);
            Assert.Equal(xdeltaManager.ErrorCodes.ErrFailedxDelta, oXManager.DoxDelta(sFile, out sOutput, Path.Combine(sFolder, "gone.vhd")));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(sBase), "*.xd3"));

            // The upload of a base clears the delta and keeps the base; a new version clears both,
            // and a delta after that finds no base.
            Assert.Equal(xdeltaManager.ErrorCodes.Success, oXManager.DoxDelta(sFile, out sOutput));
            oXManager.RemoveDeltaResidues(sFile, true);
            Assert.False(File.Exists(sOutput));
            Assert.True(File.Exists(sBase));
            oXManager.RemoveDeltaResidues(sFile, false);
            Assert.False(File.Exists(sBase));
            Assert.Equal(xdeltaManager.ErrorCodes.ErrFailFindBase, oXManager.DoxDelta(sFile, out sOutput));

            // rdiff fails on a damaged signature: no delta is left, the signature is kept.
            RSyncManager oRManager = new RSyncManager();
            string sSignature = RSyncManager.GetSignatureFilePath(sFile);
            File.WriteAllText(sSignature, "not a signature");
            Assert.Equal(RSyncManager.ErrorCodes.ErrFailedDelta, oRManager.DoRsync(sFile, out sOutput));
            Assert.False(File.Exists(oRManager.GetDeltaFilePath(sFile)));
            oRManager.RemoveDeltaResidues(sFile, true);
            Assert.True(File.Exists(sSignature));
        }
    }
}

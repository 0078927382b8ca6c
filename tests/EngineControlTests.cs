/*
 * Tests run a backup engine end to end. Each test gets a fresh data folder holding two small
 * files, edits Settings.xml, builds the engine through Program, subscribes to its events and
 * starts it. It then polls the recorded progress states, errors and UI status until a condition
 * holds or a timeout passes. Several tests use reflection to reach private fields and methods,
 * such as the upload thread, the rename dictionary, the total progress and the event handlers.
 * Only engines made by oStartEngine are stored in m_oRun and stopped by Dispose; tests that call
 * Program.oCreateBackupManager themselves keep their engine out of it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.Scheduler;
using Dalvonia.Versioning;
using DalvoniaSharedLib;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// xunit makes a new instance for each test and calls Dispose after it, so m_oRun only ever
    /// holds that test's engine.
    /// </summary>
    public class EngineControlTests : IDisposable
    {
        #region Engine as the start joins it

        /// <summary>
        /// Stays null in tests that never call oStartEngine, which is why Dispose checks it before
        /// stopping.
        /// </summary>
        private Run m_oRun;

        /// <summary>
        /// The engine of the test is stopped, so it does not run on into the next test.
        /// </summary>
        public void Dispose()
        {
            if (m_oRun != null && m_oRun.oEngine != null)
                m_oRun.oEngine.Stop(true, false);
        }

        /// <summary>
        /// Collects what the engine's events reported. The progress and error lists are filled from
        /// engine threads, so they are written and read under a lock on the list itself.
        /// </summary>
        private class Run
        {
            public BackupManager.BackupManager oEngine;
            public string sFolder;
            public string sFiles;
            /// <summary>
            /// Appended in arrival order by the progress handler; nFinishedRuns depends on that
            /// order to pair run starts with run ends.
            /// </summary>
            public List<BackupProgressState> lstStates = new List<BackupProgressState>();
            public List<DalvoniaErrorCodes> lstErrors = new List<DalvoniaErrorCodes>();
            /// <summary>
            /// Replaced whole on each UI status event without a lock, so pollers always read the
            /// latest status object or null before the first event.
            /// </summary>
            public BackupStatus oStatus;

            /// <summary>
            /// Counts pairs, not single states. For example, Waiting, OnProcess, Waiting, Waiting,
            /// OnProcess, Waiting gives 2: the first Waiting has no open run, and the repeated
            /// Waiting is ignored because bInRun was already cleared.
            /// </summary>
            public int nFinishedRuns()
            {
                // A run begins with BackupOnProcess and finishes with BackupWaiting.
                int nRuns = 0;
                bool bInRun = false;
                lock (lstStates)
                {
                    foreach (BackupProgressState state in lstStates)
                    {
                        if (state == BackupProgressState.BackupOnProcess)
                            bInRun = true;
                        else if (state == BackupProgressState.BackupWaiting && bInRun)
                        {
                            nRuns++;
                            bInRun = false;
                        }
                    }
                }
                return nRuns;
            }
        }

        /// <summary>
        /// Builds the whole fixture in order: folder and files, optional extra files, Data.xml,
        /// settings edits, static init, engine creation, handlers, Start, and then the scheduler if
        /// wanted. aWriteFiles runs before Start, so its files belong to the first scan.
        /// </summary>
        private Run oStartEngine(string[] aSettings, bool bSchedule, Action<string> aWriteFiles = null, ScanType scanType = ScanType.Reset)
        {
            // The engine's worker must not count as an operation of xunit's context, which would
            // wait for it to end before the test ends.
            SynchronizationContext.SetSynchronizationContext(null);
            // Assigned to the field at once, so Dispose can stop the engine even if a later
            // assertion in the test fails.
            Run r = m_oRun = new Run();
            // Settings.xml is loaded from this folder further down, so the returned folder must
            // already contain one.
            r.sFolder = SettingsTests.sNewDataFolder();
            r.sFiles = Path.Combine(r.sFolder, "files");
            Directory.CreateDirectory(r.sFiles);
            File.WriteAllText(Path.Combine(r.sFiles, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(r.sFiles, "b.txt"), "beta");
            if (aWriteFiles != null)
                aWriteFiles(r.sFiles);
            // The backup set is the single relative folder "files", so every file written under
            // r.sFiles is in scope.
            File.WriteAllText(Path.Combine(r.sFolder, "Data.xml"), "<Data><Item path=\"files\" type=\"1\" exclude=\"0\" /></Data>");
            string sSettings = Path.Combine(r.sFolder, "Settings.xml");
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(sSettings);
            // aSettings holds pairs: an XPath under Settings and its new text. For example, {
            // "Configurations/BackupIntervalMinutes", "0.05" } sets that node to 0.05. An odd
            // length makes aSettings[i + 1] throw, and a path with no node makes SelectSingleNode
            // return null.
            for (int i = 0; i < aSettings.Length; i += 2)
                xdoc.SelectSingleNode("Settings/" + aSettings[i]).InnerText = aSettings[i + 1];
            xdoc.Save(sSettings);

            // Static state must point at the new folder before the engine is created, because the
            // engine reads the settings through it.
            Program.vInitStaticMembers(r.sFolder);
            r.oEngine = Program.oCreateBackupManager();
            // The handlers are attached before Start, so the first scan's progress and status
            // events are not missed.
            r.oEngine.BackupManagerProgressEvent += info => { lock (r.lstStates) r.lstStates.Add(info.enumProgressState); };
            r.oEngine.BackupManagerSendUIStatusEvent += status => r.oStatus = status;
            r.oEngine.BackupManagerErrorOcurredEvent += (code, sMessage) => { lock (r.lstErrors) r.lstErrors.Add(code); };
            // The remaining events get no-op handlers, so each one has a subscriber whenever the
            // engine raises it.
            r.oEngine.BackupManagerCompleteEvent += () => { };
            r.oEngine.MainScannerCompletedEvent += () => { };
            r.oEngine.WebDeletedfilesRecievedEvent += lstFiles => { };
            r.oEngine.BackupManagerBackupManagerUserFlagsUpdatedEvent += nFlags => { };
            r.oEngine.CheckCache += () => { };
            r.oEngine.HybridReindexProgressEvent += (n, lCount, lSize) => { };
            r.oEngine.Start(scanType);
            // Without the scheduler, runs start only when a test sets eventRunBackupNow or calls
            // Resume.
            if (bSchedule)
                BackupScheduler.vStartScheduler(r.oEngine);
            return r;
        }

        /// <summary>
        /// Checks the condition before every 200 ms sleep, so it returns true on the first poll
        /// that passes. It returns false only once a failed check happens after the deadline. With
        /// nSeconds = 10, that is about 50 polls. An exception thrown by the condition is not
        /// caught.
        /// </summary>
        private static bool bWaitFor(Func<bool> condition, int nSeconds = 60)
        {
            DateTime dtiEnd = DateTime.Now.AddSeconds(nSeconds);
            while (!condition())
            {
                if (DateTime.Now > dtiEnd)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        #endregion

        [Fact]
        public void StopReleasesTheWaitingWorkerAndResumeRunsTheBackup()
        {
            // No settings are changed and there is no scheduler, so the worker stays waiting after
            // the first scan.
            Run r = oStartEngine(new string[0], false);
            // Scanned, not run yet: all pending gives LOW; the next run is one interval away.
            Assert.True(bWaitFor(() => r.oStatus != null && r.oStatus.nPendingFilesCount == 2));
            Assert.Equal(ProtectionLevel.LOW, r.oStatus.enumCurrentPLevel);
            // The window is checked against the current time, so it also absorbs the time the scan
            // and the wait took.
            Assert.InRange(r.oStatus.dtiNextBackupRun, DateTime.Now.AddMinutes(58), DateTime.Now.AddMinutes(61));

            // The worker waits for its first run: Stop must release it.
            Assert.True(r.oEngine.IsBackupThreadRunning());
            r.oEngine.Stop(true, false);
            Assert.True(bWaitFor(() => !r.oEngine.IsBackupThreadRunning(), 10));
            // Stop is seen through bBackupManagerAbortedStatus, and Resume below through
            // bBackupManagerAborted.
            Assert.True(r.oEngine.bBackupManagerAbortedStatus);

            r.oEngine.Resume(true, false);
            Assert.False(r.oEngine.bBackupManagerAborted);
            // Exactly one finished run, and two backed-up files, the a.txt and b.txt written by
            // oStartEngine.
            Assert.True(bWaitFor(() => r.nFinishedRuns() == 1));
            Assert.True(bWaitFor(() => r.oEngine.GetBackupCountSoFar(false) == 2));
            Assert.True(bWaitFor(() => r.oStatus.nPendingFilesCount == 0 && r.oStatus.enumCurrentPLevel == ProtectionLevel.HIGH));
        }

        [Fact]
        public void StopEndsAPausedUploadAndResumeBacksUpWhatTheNewRunClearsFromTheCache()
        {
            // The engine starts without the scheduler, so the run below starts only through
            // eventRunBackupNow.
            Run r = oStartEngine(new string[0], false);
            // A file where the storage folder of the files goes: every upload fails and the OM
            // pauses, while the compressed files wait in the backup cache.
            string sBlock = OnlineTests.sStorage(r.sFiles);
            Directory.CreateDirectory(Path.GetDirectoryName(sBlock));
            File.WriteAllText(sBlock, "not a folder");
            r.oEngine.eventRunBackupNow.Set();
            string sCache = Settings.GetInstance().BackupCacheFolderPath;
            // One .gsxml descriptor per file shows that both files were compressed into the cache
            // before the failing upload reported its error.
            Assert.True(bWaitFor(() => Directory.GetFiles(sCache, "*.gsxml").Length == 2 && r.lstErrors.Contains(DalvoniaErrorCodes.TestConnectionInternalError)));
            Thread.Sleep(1000);
            // The private upload thread is read before Stop, so the test still holds it afterwards
            // to check that it ended.
            Thread oUpload = (Thread)typeof(BackupManager.BackupManager).GetField("oUploadThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(r.oEngine);

            r.oEngine.Stop(true, false);
            // Checked right after Stop returns, with no wait, so Stop must have ended the upload
            // thread before returning.
            Assert.False(oUpload.IsAlive);

            // Once the blocking file is gone, the storage folder can be created and the cached
            // files can be uploaded after Resume.
            File.Delete(sBlock);
            r.oEngine.Resume(true, false);
            Assert.True(bWaitFor(() => r.oEngine.GetBackupCountSoFar(false) == 2 && r.oStatus.nPendingFilesCount == 0));
        }

        [Fact]
        public void EachFileOfAnUploadedBundleCountsOnceInTheRunProgress()
        {
            Run r = oStartEngine(new string[0], false);
            // The third file is written after Start; the pending count of 3 shows the engine
            // picked it up.
            File.WriteAllText(Path.Combine(r.sFiles, "c.txt"), "gamma");
            Assert.True(bWaitFor(() => r.oStatus != null && r.oStatus.nPendingFilesCount == 3));
            // Two of the three files of the run wait in the cache; the upload sends them as one bundle.
            string sCache = Settings.GetInstance().BackupCacheFolderPath;
            foreach (string sName in new[] { "a.txt", "b.txt" })
                File.Copy(Path.Combine(r.sFiles, sName), OnlineTests.sDescriptor(sCache, Path.Combine(r.sFiles, sName), "H" + sName, false));
            // Starts the private upload thread directly, with no run around it, so only the two
            // cached files are sent.
            typeof(BackupManager.BackupManager).GetMethod("vStartOnlineManagerUploadThread", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(r.oEngine, null);

            Assert.True(bWaitFor(() => r.oEngine.GetBackupCountSoFar(false) == 2));
            // With three files in the run, each file is worth 100/3 percent. Two uploaded files
            // counted once each give 2 × 33.333… = 66.666667, compared to 6 decimals; counting a
            // file again would push the value past that.
            Assert.Equal(200.0 / 3, (double)typeof(BackupManager.BackupManager).GetField("dTotalProgress", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(r.oEngine), 6);
        }

        [Fact]
        public void NextRunStartsByItselfAndReportsCountsAndCleaning()
        {
            // 0.05 minutes: the next run is 3 s after a run finishes.
            Run r = oStartEngine(new string[] { "Configurations/BackupIntervalMinutes", "0.05" }, true);
            // At least two runs prove that the scheduler started a run on its own after the first
            // one.
            Assert.True(bWaitFor(() => r.nFinishedRuns() >= 2));
            Assert.InRange(r.oStatus.dtiNextBackupRun, r.oStatus.dtiLastBackupRun, DateTime.Now.AddSeconds(4));
            Assert.Equal(2, r.oStatus.nTotalFileBackedUp);

            Assert.Equal(2, r.oEngine.GetBackupCountSoFar(false));
            // SendFailedFiles writes FailedFilesReport.xml to the job folder. After it, the count
            // read with true is 2 and the count read with false is 0, as asserted below.
            r.oEngine.SendFailedFiles();
            XmlDocument xdocReport = new XmlDocument();
            xdocReport.Load(Path.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "FailedFilesReport.xml"));
            Assert.Equal("0", xdocReport.DocumentElement.GetAttribute("FailedCount"));
            Assert.Equal(2, r.oEngine.GetBackupCountSoFar(true));
            Assert.Equal(0, r.oEngine.GetBackupCountSoFar(false));

            string sThumbs = Settings.GetInstance()._DalvoniaPaths.ThumbsCacheFolderPath;
            // kept.bin has a kept.bin.gsxml beside it and orphan.bin has none. CleanCacheFolders
            // deletes only orphan.bin, and kept.bin is asserted to stay.
            foreach (string sName in new string[] { "orphan.bin", "kept.bin", "kept.bin.gsxml" })
                File.WriteAllText(Path.Combine(sThumbs, sName), "x");
            r.oEngine.CleanCacheFolders();
            Assert.False(File.Exists(Path.Combine(sThumbs, "orphan.bin")));
            Assert.True(File.Exists(Path.Combine(sThumbs, "kept.bin")));

            // VSS choice: forced extension, a file held open for writing, a plain file.
            Assert.Equal(BackupManager.BackupManager.VSSError.ForceVSS, r.oEngine.EnableVSSForFile(Path.Combine(r.sFiles, "mail.PST")));
            // The stream is opened with FileAccess.Write and FileShare.ReadWrite, and it is held
            // open only for the next assertion; once it is disposed, the same file gets
            // DoNotUseVSS.
            using (new FileStream(Path.Combine(r.sFiles, "a.txt"), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                Assert.Equal(BackupManager.BackupManager.VSSError.SkipFile, r.oEngine.EnableVSSForFile(Path.Combine(r.sFiles, "a.txt")));
            Assert.Equal(BackupManager.BackupManager.VSSError.DoNotUseVSS, r.oEngine.EnableVSSForFile(Path.Combine(r.sFiles, "a.txt")));
        }

        [Fact]
        public void WatchedChangesAreBackedUpWithoutAScanAndRenamesKeyedByTheLastPath()
        {
            Run r = oStartEngine(new string[0], true);
            // The first scheduled run backs up a.txt and b.txt before the watcher part of the test
            // starts.
            Assert.True(bWaitFor(() => r.nFinishedRuns() == 1 && r.oEngine.GetBackupCountSoFar(false) == 2));

            // Auto-excluded by mask (sample AutoExclude.xml: *.tmp): not queued.
            File.WriteAllText(Path.Combine(r.sFiles, "e.tmp"), "temp");
            File.WriteAllText(Path.Combine(r.sFiles, "c.txt"), "gamma");
            Directory.CreateDirectory(Path.Combine(r.sFiles, "new"));
            File.WriteAllText(Path.Combine(r.sFiles, "new", "d.txt"), "delta");
            // Two pending files, c.txt and new/d.txt, show that e.tmp was left out and that the
            // new subfolder was watched, all within 20 s.
            Assert.True(bWaitFor(() => r.oStatus.nPendingFilesCount == 2, 20));
            r.oEngine.eventRunBackupNow.Set();
            // The second run raises the total to 4 without another scan.
            Assert.True(bWaitFor(() => r.nFinishedRuns() == 2 && r.oEngine.GetBackupCountSoFar(false) == 4));
            Assert.True(bWaitFor(() => r.oStatus.nPendingFilesCount == 0, 5));

            // With the rename timer stopped, a->x->y stays one entry keyed by y, from a, two hits.
            r.oEngine.Stop(true, false);
            string sA = Path.Combine(r.sFiles, "a.txt"), sX = Path.Combine(r.sFiles, "x.txt"), sY = Path.Combine(r.sFiles, "y.txt");
            // mv renames; Mono's File.Move links and unlinks, which the watcher sees as created and deleted.
            Process.Start("mv", sA + " " + sX).WaitForExit();
            Thread.Sleep(500);
            Process.Start("mv", sX + " " + sY).WaitForExit();
            // The private rename dictionary is keyed by a ulong hash of the file's current path.
            Dictionary<ulong, RenameObject> dicRenames = (Dictionary<ulong, RenameObject>)typeof(BackupManager.BackupManager)
                .GetField("_lstWatcherRenamedFiles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(r.oEngine);
            // The dictionary is read under its own lock, because watcher threads change it while
            // the test polls.
            Assert.True(bWaitFor(() => { lock (dicRenames) return dicRenames.Count == 1 && dicRenames.ContainsKey(HashGenerator.sComputeHashForString(sY)); }, 10));
            RenameObject oRename = dicRenames[HashGenerator.sComputeHashForString(sY)];
            Assert.Equal(sA, oRename.renamedPath.sOldFilePath);
            // One hit for each of the two mv calls.
            Assert.Equal(2, oRename.HitsDetected);

            // Resumed, the rename timer sends it online.
            r.oEngine.Resume(true, false);
            Assert.True(bWaitFor(() => { lock (dicRenames) return dicRenames.Count == 0; }, 20));
        }

        [Fact]
        public void SmallFilesForcedToVssAreBackedUp()
        {
            // .pst is in the sample's ForcedVSSExts: hashed through the snapshot overload.
            Run r = oStartEngine(new string[0], false, sFiles => File.WriteAllBytes(Path.Combine(sFiles, "mail.pst"), new byte[1024]));
            r.oEngine.eventRunBackupNow.Set();
            Assert.True(bWaitFor(() => r.oEngine.GetBackupCountSoFar(false) == 3));
        }

        [Fact]
        public void SmallFilesAllReachTheStorageWhileABlockLevelBaseIsPacked()
        {
            // A 6 MB file of zeros that the run treats as a block-level base, per the test name.
            byte[] data = new byte[6 * 1024 * 1024];
            Run r = oStartEngine(new string[0], false, sFiles =>
            {
                File.WriteAllBytes(Path.Combine(sFiles, "disk.vhd"), data);
                // Small, but long enough to pack that one spans the start of the base's packing.
                for (int i = 0; i < 10; i++)
                    File.WriteAllBytes(Path.Combine(sFiles, "s" + i + ".txt"), Enumerable.Repeat((byte)i, 256 * 1024).ToArray());
            });
            // One run and no retry: every file is recorded as uploaded, and the base is held
            // under its own content hash.
            r.oEngine.eventRunBackupNow.Set();
            // The versioning manager's cached records are keyed by the hash of each file's path.
            Dictionary<ulong, VersioningInfo> dicRecords = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords;
            // All 13 files in the folder must be recorded: a.txt, b.txt, disk.vhd and s0 to s9.
            Assert.True(bWaitFor(() => { lock (dicRecords) return Directory.GetFiles(r.sFiles).All(s => dicRecords.ContainsKey(HashGenerator.sComputeHashForString(s))); }));
            // BitConverter.ToString gives upper-case hex pairs joined by '-', so removing the
            // dashes leaves the 32-character MD5 hex of the base's content.
            string sHash = BitConverter.ToString(MD5.Create().ComputeHash(data)).Replace("-", "");
            Assert.Contains("Hash=\"" + sHash + "\"", File.ReadAllText(Path.Combine(r.sFolder, "run", "Storage", ".index.xml")));
        }

        [Fact]
        public void DisallowedConnectionTypeOrSsidStopsTheRunWithAnErrorEvent()
        {
            Run r = oStartEngine(new string[0], false);
            // The loopback interface is left out, so an empty list means no real connection is up.
            List<NetworkInterfaceType> lstUp = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.NetworkInterfaceType).ToList();
            Settings oSettings = Settings.GetInstance();

            oSettings.SetValue("Network:AllowedConnectionTypes", "Wwanpp2");
            // When any real interface is up, the "Wwanpp2" list matches none of them and the check
            // fails. With no interface up, the check is expected to pass.
            Assert.Equal(lstUp.Count > 0, !new ConnectionsType().bIsConnectionTypeAllowed());
            if (lstUp.Count > 0)
            {
                // bHandleNetworkConnection(false) returns true here; the test then expects an
                // error event and a stopped backup thread within 10 s.
                Assert.True(r.oEngine.bHandleNetworkConnection(false));
                Assert.Contains(DalvoniaErrorCodes.BackupManager_InvalidConnection, r.lstErrors);
                Assert.True(bWaitFor(() => !r.oEngine.IsBackupThreadRunning(), 10));
                // The list is separated by ';', and adding the enum name of the first up interface
                // makes the check pass again.
                oSettings.SetValue("Network:AllowedConnectionTypes", "Wwanpp2;" + lstUp[0]);
                Assert.True(new ConnectionsType().bIsConnectionTypeAllowed());
            }

            // No wireless link here: a restricted SSID is refused.
            oSettings.SetValue("Network:AllowedSSIDs", "HomeNet");
            Assert.True(r.oEngine.bHandleNetworkConnection(false));
            Assert.Contains(DalvoniaErrorCodes.BackupManage_SSIDNotAllowed, r.lstErrors);

            // Allowed again: the automatic resume starts the run.
            oSettings.SetValue("Network:AllowedSSIDs", "");
            // With true passed in and nothing restricted, the call returns false and the engine is
            // no longer aborted, so a run follows.
            Assert.False(r.oEngine.bHandleNetworkConnection(true));
            Assert.False(r.oEngine.bBackupManagerAborted);
            Assert.True(bWaitFor(() => r.nFinishedRuns() == 1));
        }

        [Fact]
        public void VolumeArrivalIsDecodedIntoOneDriveEventPerLetter()
        {
            Program.vInitStaticMembers(SettingsTests.sNewDataFolder());
            DalvoniaWatcher.DalvoniaWatcher oWatcher = new DalvoniaWatcher.DalvoniaWatcher();
            List<string> lstDrives = new List<string>();
            oWatcher.eventDriveConected += e => lstDrives.Add(e.OldPath.ToString());

            // 20 bytes hold the five ints copied below, at offsets 0, 4, 8, 12 and 16.
            IntPtr pVolume = Marshal.AllocHGlobal(20);
            try
            {
                // DEV_BROADCAST_VOLUME: size, device type, reserved, unit mask (D and F), flags.
                Marshal.Copy(new int[] { 18, 2, 0, (1 << 3) | (1 << 5), 0 }, 0, pVolume, 5);
                // 0x0219 with wParam 0x8000 is the Windows device-change message for an arrival.
                Message m = Message.Create(IntPtr.Zero, 0x0219, new IntPtr(0x8000), pVolume);
                oWatcher.vHandleDriveChange(ref m);
                Assert.Equal(new[] { "D:\\", "F:\\" }, lstDrives);

                // A removal, or an arrival of another device type, is not a connected drive.
                Message mRemoved = Message.Create(IntPtr.Zero, 0x0219, new IntPtr(0x8004), pVolume);
                oWatcher.vHandleDriveChange(ref mRemoved);
                // Offset 4 is the device type, so writing 5 turns the same arrival message into
                // one for a non-volume device.
                Marshal.WriteInt32(pVolume, 4, 5);
                oWatcher.vHandleDriveChange(ref m);
                Assert.Equal(2, lstDrives.Count);
            }
            finally
            {
                // The unmanaged block is freed in finally, so it is released even when an
                // assertion throws.
                Marshal.FreeHGlobal(pVolume);
            }
        }

        [Fact]
        public void FilesDeletedOnTheWebAreQueuedUnderTheirLocalPathsInBothQueues()
        {
            Run r = oStartEngine(new string[0], false);
            string sJob = Settings.GetInstance()._DalvoniaPaths.JobFolder;
            string sA = Path.Combine(r.sFiles, "a.txt"), sB = Path.Combine(r.sFiles, "b.txt");
            // The GUI queue already lists a typed folder: the deleted files are merged into it.
            File.WriteAllText(Path.Combine(sJob, "QueueGUI.xml"), "<Data><Item type=\"1\" path=\"" + r.sFiles + "\" exclude=\"0\" /></Data>");

            // Paths as the storage reports them, from "/".
            r.oEngine.OnlineHandler_WebDeletedFilesCompleteEvent(new List<string> { "/" + sA.TrimStart('/'), "/" + sB.TrimStart('/') });
            // Turns each Data/Item of a queue into "type path", so both the order and the type of
            // each entry are compared.
            Func<string, string[]> sArrItems = sQueue =>
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(Path.Combine(sJob, sQueue));
                return xdoc.SelectNodes("Data/Item").Cast<XmlElement>().Select(x => x.GetAttribute("type") + " " + x.GetAttribute("path")).ToArray();
            };
            Assert.Equal(new[] { "0 " + sA, "0 " + sB }, sArrItems("Queue.xml"));
            Assert.Equal(new[] { "1 " + r.sFiles, "0 " + sA, "0 " + sB }, sArrItems("QueueGUI.xml"));
        }

        [Fact]
        public void AFileOverItsVersionLimitAgainStaysSkippedOnceAndTheRestOfTheBatchIsHandled()
        {
            // The engine is created but never started, so only the invoked handler changes its
            // state.
            Program.vInitStaticMembers(SettingsTests.sNewDataFolder());
            BackupManager.BackupManager oEngine = Program.oCreateBackupManager();
            string sA = Path.Combine(Settings.GetInstance().sDataFolder, "a.txt"), sB = Path.Combine(Settings.GetInstance().sDataFolder, "b.txt");
            File.WriteAllText(sA, "a");
            File.WriteAllText(sB, "b");
            // The handler finds each file through sFileName, which here holds the Base64 of the
            // path's UTF-8 bytes.
            Func<string, UploadedFileInfo> oUploaded = sPath => new UploadedFileInfo { sFileName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sPath)) };
            MethodInfo miUploadComplete = typeof(BackupManager.BackupManager).GetMethod("oUploadOnlineHandler_UploadFilesCompleteEvent", BindingFlags.Instance | BindingFlags.NonPublic);

            // First batch: a.txt alone reaches its version limit.
            miUploadComplete.Invoke(oEngine, new object[] { new[] { oUploaded(sA) }, new[] { DalvoniaErrorCodes.VERSIONING_LIMIT_REACHED } });
            // Second batch: a.txt reaches its limit again and b.txt fails, with the error codes
            // matched to the files by position.
            miUploadComplete.Invoke(oEngine, new object[] { new[] { oUploaded(sA), oUploaded(sB) }, new[] { DalvoniaErrorCodes.VERSIONING_LIMIT_REACHED, DalvoniaErrorCodes.Failure } });

            System.Collections.IDictionary dicSkipped = (System.Collections.IDictionary)typeof(BackupManager.BackupManager).GetField("DicSkippedFiles", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(oEngine);
            // The keys are the lower-cased paths; a.txt appears once despite two reports, and
            // b.txt from the same batch is handled too.
            Assert.Equal(new[] { sA.ToLower(), sB.ToLower() }, dicSkipped.Keys.Cast<string>());
        }

        [Fact]
        public void ADriveArrivingAfterANoneStartRescansTheIncludeFoldersOnIt()
        {
            // A recent full scan: the none start scans nothing.
            Run r = oStartEngine(new[] { "Configurations/LastSuccessScan", Settings.sDateToString(DateTime.UtcNow) }, false, null, ScanType.None);
            Assert.True(bWaitFor(() => r.oStatus != null));
            Assert.Equal(0, r.oStatus.nPendingFilesCount);

            // No window messages here: the engine's drive handler gets the include folder's root.
            typeof(BackupManager.BackupManager).GetMethod("oWatcher_eventDriveConected", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(r.oEngine, new object[] { new DalvoniaWatcher.FolderChangeEvent { OldPath = new DirectoryInfo(Path.GetPathRoot(r.sFiles)) } });
            // The two files under the include folder are found again within 10 s.
            Assert.True(bWaitFor(() => r.oStatus.nPendingFilesCount == 2, 10));
        }
    }
}

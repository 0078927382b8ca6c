/*
 * Tests for version records, the engine's end of scan, and rename and delete detection. The
 * constructor copies the sample folder, and xUnit builds a new instance for each test, so every
 * test starts with its own files and static members. Records go through the shared
 * CoreStaticMembers.oVersioningManager. A new VersioningManager is used where a test needs what
 * was saved to disk. lstFirstRun scans the sample, copies each queued file into storage with a
 * one-shot Upload of descriptors, and records it. Later scans then see those files as already
 * backed up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using Dalvonia.Versioning;
using DalvoniaSharedLib;
using DalvoniaWatcher;
using Xunit;

namespace Dalvonia.Tests
{
    public class VersioningTests
    {
        private readonly string sFolder;
        private readonly string sFiles;

        /// <summary>
        /// A new instance per test means a new sample copy per test.
        /// </summary>
        public VersioningTests()
        {
            sFolder = ScanningTests.sNewSampleFolder();
            sFiles = Path.Combine(sFolder, "files");
        }

        private string sWrite(string sRelative, string sContent)
        {
            string sPath = Path.Combine(sFiles, sRelative);
            sWriteIn(sPath, sContent);
            return sPath;
        }

        private static void sWriteIn(string sPath, string sContent)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllText(sPath, sContent);
        }

        /// <summary>
        /// Records the file's current UTC write time and length with flags 0, as the upload
        /// callback records them.
        /// </summary>
        private static void vRecord(string sPath, long nFlags = 0)
        {
            FileInfo fi = new FileInfo(sPath);
            CoreStaticMembers.oVersioningManager.AddItem(sPath, fi.LastWriteTimeUtc, fi.Length, nFlags);
        }

        #region Jobs through the engine

        /// <summary>
        /// A scan of the sample include list into the list, then the engine's own end of scan.
        /// Gives what the scan queued and what was still queued after the end of scan.
        /// </summary>
        private static List<string> lstScanThroughEngine(out List<string> lstAfter)
        {
            BackupList oList = new BackupList();
            DataXMLHandler oInclude = new DataXMLHandler(Settings.GetInstance().DataXMLFilePath, oList);
            // The engine shares the include handler and the list with the populator below, so its
            // end-of-scan handler works on what that populator queued.
            BackupManager.BackupManager oEngine = new BackupManager.BackupManager(oInclude, oList);
            // The empty handlers give the engine's events subscribers; the test calls the
            // end-of-scan handler itself instead of starting the engine.
            oEngine.MainScannerCompletedEvent += delegate () { };
            oEngine.BackupManagerCompleteEvent += delegate () { };
            int nCount = -1;
            ManualResetEvent mreDone = new ManualResetEvent(false);
            FilesPopulator oPopulator = new FilesPopulator(oInclude, oList);
            oPopulator.PopulatorCompletedEvent += delegate (int n) { nCount = n; mreDone.Set(); };
            oPopulator.Start(true);
            Assert.True(mreDone.WaitOne(20000));
            // The snapshot is taken before the engine's end of scan, so the two lists show what
            // that step removed.
            List<string> lstQueued = lstQueuedPaths(oList);
            // The handler runs synchronously on the test thread with the count the populator
            // reported.
            oEngine.oFilesPopulator_PopulatorCompletedEvent(nCount);
            lstAfter = lstQueuedPaths(oList);
            return lstQueued;
        }

        /// <summary>
        /// Full paths, sorted, so the tests can compare them with paths they build.
        /// </summary>
        private static List<string> lstQueuedPaths(BackupList oList)
        {
            List<string> lstPaths = new List<string>();
            PendingReason reason;
            for (int i = 0; i < oList.GetCount(); i++)
            {
                lstPaths.Add(oList.GetAt(i, out reason).fsiFile.FullName);
            }
            lstPaths.Sort();
            return lstPaths;
        }

        /// <summary>
        /// A first run: every queued file uploaded to the storage stand-in (a one-shot Upload of
        /// descriptors) and recorded as the upload callback records it.
        /// </summary>
        private static List<string> lstFirstRun()
        {
            List<string> lstAfter;
            List<string> lstQueued = lstScanThroughEngine(out lstAfter);
            // The seed folder sits under the data folder.
            string sSeed = Path.Combine(Settings.GetInstance().sDataFolder, "seed");
            Directory.CreateDirectory(sSeed);
            foreach (string sPath in lstQueued)
            {
                // Each copy is named by the hash of its source path, so two files with the same
                // name do not collide.
                string sData = Path.Combine(sSeed, HashGenerator.sComputeHashForString(sPath) + ".txt");
                File.Copy(sPath, sData, true);
                string sLength = new FileInfo(sPath).Length.ToString();
                // The descriptor uploads the copy to the original path and calls back with that
                // path. The three sizes are all the file length, and the hash field is set to the
                // path.
                File.WriteAllText(sData + ".gsxml", "<OnlineApi><GSXml><SourcePath>" + sData + "</SourcePath><DestinationPath>" + sPath + "</DestinationPath><UploadSize>" + sLength
                    + "</UploadSize><UncompressedSize>" + sLength + "</UncompressedSize><CompressedSize>" + sLength + "</CompressedSize><FileHash>" + sPath
                    + "</FileHash><FileModificationDate>0</FileModificationDate><Flags>0</Flags><CallbackPath>" + sPath + "</CallbackPath></GSXml></OnlineApi>");
                // The file is recorded with its current write time and length, so the next scan
                // treats it as unchanged.
                vRecord(sPath);
            }
            // A single Upload over the seed folder sends every descriptor written above.
            new Upload(true, false, sSeed).vSendOnlineHandlerRequest(new MachineInfo());
            return lstQueued;
        }

        /// <summary>
        /// The purge and the rename run on the engine's own threads: waits for the storage.
        /// </summary>
        private static bool bStorageHolds(string sPath)
        {
            // Storage is kept under run/Storage. The leading slashes are trimmed because
            // Path.Combine returns a rooted second argument unchanged instead of appending it.
            return File.Exists(Path.Combine(Settings.GetInstance().sDataFolder, "run", "Storage", sPath.TrimStart('/')));
        }

        private static void vWaitForStorage(string sPath, bool bHeld)
        {
            // Polls up to 100 times at 100 ms, about 10 seconds, until the storage state matches;
            // the assertion then fails if it never did.
            for (int i = 0; i < 100 && bStorageHolds(sPath) != bHeld; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(bHeld, bStorageHolds(sPath));
        }

        [Fact]
        public void ASecondRunQueuesOnlyNewAndChangedFiles()
        {
            List<string> lstFirst = lstFirstRun();
            string sChanged = lstFirst[0];
            // Appending changes both the length and the write time of the first file.
            File.AppendAllText(sChanged, "more");
            string sNew = Path.Combine(Path.GetDirectoryName(sChanged), "new.txt");
            File.WriteAllText(sNew, "new");

            List<string> lstAfter;
            List<string> lstSecond = lstScanThroughEngine(out lstAfter);

            // Only the changed file and the new one are queued.
            Assert.Equal(new[] { sChanged, sNew }.OrderBy(s => s), lstSecond);
            // The end of scan removes nothing from this queue.
            Assert.Equal(lstSecond, lstAfter);
        }

        [Fact]
        public void AFileDeletedBetweenRunsIsPurgedAfterTheNextScan()
        {
            List<string> lstFirst = lstFirstRun();
            Assert.True(bStorageHolds(lstFirst[0]));
            File.Delete(lstFirst[0]);

            List<string> lstAfter;
            // The deleted file is not queued, and every other file is unchanged.
            Assert.Empty(lstScanThroughEngine(out lstAfter));

            // A new manager reads the saved records, so this checks that the record was removed on
            // disk as well as in memory.
            Assert.Equal(lstFirst.Count - 1, new VersioningManager().m_dicCachedDBRecords.Count);
            Assert.False(CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(HashGenerator.sComputeHashForString(lstFirst[0])));
            // The storage copy is removed on the engine's own thread, so the test polls for it.
            vWaitForStorage(lstFirst[0], false);
            Assert.True(bStorageHolds(lstFirst[1]));
        }

        [Fact]
        public void AFolderRenamedBetweenRunsIsRenamedNotUploadedAgain()
        {
            string sDocuments = Path.Combine(sFiles, "Documents");
            // Two extra files are written before the first run, so they are backed up under Sub.
            sWriteIn(Path.Combine(sDocuments, "Sub", "a.txt"), "a");
            sWriteIn(Path.Combine(sDocuments, "Sub", "b.txt"), "b");
            lstFirstRun();
            Directory.Move(Path.Combine(sDocuments, "Sub"), Path.Combine(sDocuments, "Renamed"));

            List<string> lstAfter;
            List<string> lstQueued = lstScanThroughEngine(out lstAfter);

            // The scan still queues both files under the new folder name.
            Assert.Equal(new[] { Path.Combine(sDocuments, "Renamed", "a.txt"), Path.Combine(sDocuments, "Renamed", "b.txt") }, lstQueued);
            // The end of scan takes both out of the queue, because they match the deleted records
            // under Sub.
            Assert.Empty(lstAfter);
            // The record now sits under the new path, so no new backup is needed.
            Assert.False(CoreStaticMembers.oVersioningManager.IsBackupNeeded(lstQueued[0]));
            Assert.Empty(CoreStaticMembers.oVersioningManager.GetDeletedItems());
            // The storage copy appears under the new path and is gone from the old one.
            vWaitForStorage(lstQueued[1], true);
            Assert.False(bStorageHolds(Path.Combine(sDocuments, "Sub", "b.txt")));
        }

        #endregion

        [Fact]
        public void OnlyNewOrChangedFilesNeedABackupAndRecordsSurviveARestart()
        {
            string sA = sWrite("a.txt", "one");
            string sB = sWrite("b.txt", "two");
            // A fixed write time lets the test restore it after changing the content.
            DateTime dtiB = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(sB, dtiB);
            Assert.True(CoreStaticMembers.oVersioningManager.IsBackupNeeded(sA));
            vRecord(sA);
            vRecord(sB);

            // Replacing the shared manager makes it load the records saved to disk.
            CoreStaticMembers.oVersioningManager = new VersioningManager();
            Assert.False(CoreStaticMembers.oVersioningManager.IsBackupNeeded(sA));
            Assert.False(CoreStaticMembers.oVersioningManager.bBackupManuallyWatchedFile(new FileInfo(sB)));

            // A write time that differs from the recorded one, even an earlier one, means the file
            // needs a backup.
            File.SetLastWriteTimeUtc(sA, File.GetLastWriteTimeUtc(sA).AddSeconds(-5));
            Assert.True(CoreStaticMembers.oVersioningManager.IsBackupNeeded(sA));
            File.WriteAllText(sB, "three");
            File.SetLastWriteTimeUtc(sB, dtiB);
            // The write time is unchanged, but "three" is 5 bytes against the recorded 3, so the
            // changed length makes a backup needed.
            Assert.True(CoreStaticMembers.oVersioningManager.bBackupManuallyWatchedFile(new FileInfo(sB)));
            // A path that was never recorded and does not exist needs no backup.
            Assert.False(CoreStaticMembers.oVersioningManager.IsBackupNeeded(Path.Combine(sFiles, "gone.txt")));
        }

        [Fact]
        public void DeletedRecordsAreListedThenDroppedAndTheWatcherGetsOnlyTrackedFiles()
        {
            string sA = sWrite("a.txt", "one");
            string sB = sWrite("b.txt", "two");
            vRecord(sA);
            vRecord(sB);
            File.Delete(sA);

            VersioningManager oManager = CoreStaticMembers.oVersioningManager;
            // GetDeletedItems lists the records whose files are gone without removing them, so two
            // records remain.
            Assert.Equal(sA, Assert.Single(oManager.GetDeletedItems()).sFilePath);
            Assert.Equal(2, oManager.m_dicCachedDBRecords.Count);
            DeletedFile oDeleted = Assert.Single(oManager.HandleDeletedItems());
            Assert.Equal(HashGenerator.sComputeHashForString(sA).ToString(), oDeleted.sPathHash);
            // The size comes from the record: "one" is 3 bytes.
            Assert.Equal(3, oDeleted.lFileSize);
            // HandleDeletedItems removed the record on the first call, so the second call finds
            // nothing.
            Assert.Empty(oManager.HandleDeletedItems());
            Assert.Single(new VersioningManager().m_dicCachedDBRecords);

            // With a path, HandleDeletedItems returns null when no record exists. sB's record is
            // returned and removed even though its file still exists.
            Assert.Null(oManager.HandleDeletedItems(sA, false));
            Assert.Equal(sB, oManager.HandleDeletedItems(sB, false).sFilePath);
            Assert.Empty(oManager.m_dicCachedDBRecords);
        }

        [Fact]
        public void AFolderRenameMovesTheRecordsOfItsChildrenOnly()
        {
            string sChild = sWrite(Path.Combine("A", "s", "x.txt"), "x");
            string sSibling = sWrite(Path.Combine("A2", "y.txt"), "y");
            vRecord(sChild);
            vRecord(sSibling);

            // The final argument marks the renamed path as a folder.
            CoreStaticMembers.oVersioningManager.HandleRenamedItems(Path.Combine(sFiles, "A"), Path.Combine(sFiles, "B"), true);

            Dictionary<ulong, VersioningInfo> dicRecords = new VersioningManager().m_dicCachedDBRecords;
            string sMoved = Path.Combine(sFiles, "B", "s", "x.txt");
            Assert.Equal(sMoved, dicRecords[HashGenerator.sComputeHashForString(sMoved)].m_sItemFullPath);
            // A2 shares the prefix A but is not inside it, so its record is left where it was.
            Assert.True(dicRecords.ContainsKey(HashGenerator.sComputeHashForString(sSibling)));
            Assert.Equal(2, dicRecords.Count);
        }

        [Fact]
        public void AFolderDeletedUnderTheWatcherDropsTheRecordsOfItsChildrenOnly()
        {
            string sChild = sWrite(Path.Combine("A", "x.txt"), "x");
            string sSibling = sWrite(Path.Combine("A2", "y.txt"), "y");
            vRecord(sChild);
            vRecord(sSibling);
            Directory.Delete(Path.Combine(sFiles, "A"), true);

            // The handler is private, so the test calls it through reflection with the deleted
            // folder as the event path.
            typeof(BackupManager.BackupManager).GetMethod("oWatcher_eventFileDeleted", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Program.oCreateBackupManager(), new object[] { new DeleteChangeEvent { Path = new DirectoryInfo(Path.Combine(sFiles, "A")) } });

            // Only the record under A is dropped; A2 is again left alone.
            Assert.Equal(sSibling, Assert.Single(CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.Values).m_sItemFullPath);
        }

        [Fact]
        public void ADeletedRecordMatchesOneQueuedFileOfTheSameSizeAndWriteTimeByNameFirst()
        {
            DateTime dti = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            BackupList oList = new BackupList();
            // All six files hold the same 4 bytes.
            foreach (string sName in new[] { "A/a.txt", "A/b.txt", "touched.txt", "B/b.txt", "B/a.txt", "B/c.txt" })
            {
                string sPath = sWrite(sName, "same");
                // touched.txt is one second newer, so its write time matches no record.
                File.SetLastWriteTimeUtc(sPath, sName == "touched.txt" ? dti.AddSeconds(1) : dti);
                // The files under A are recorded and then deleted, which makes them deleted
                // records. The rest stay as queued files.
                if (sName.StartsWith("A"))
                {
                    vRecord(sPath);
                    File.Delete(sPath);
                }
                else
                {
                    oList.AddEntry(new FileInfo(sPath), false, PendingReason.NotBackedUp);
                }
            }

            List<RenamedPath> lstRenamed = new RenamedFilesDetector().lstGetRenamedFilesList(CoreStaticMembers.oVersioningManager.GetDeletedItems(), oList);

            Assert.Equal(2, lstRenamed.Count);
            // Each deleted record is matched to a queued file with the same name. B/b.txt is
            // queued before B/a.txt, so a match by size and time alone could pair them the other
            // way.
            Assert.All(lstRenamed, o => Assert.Equal(Path.GetFileName(o.sOldFilePath), Path.GetFileName(o.sNewFilePath)));
            // Matched files leave the queue, so only the unmatched c.txt and touched.txt remain.
            Assert.Equal(new[] { "c.txt", "touched.txt" }, lstQueuedPaths(oList).Select(Path.GetFileName));
        }

        [Fact]
        public void RenamesOfAWholeFolderFoldIntoOneAndPartialOnesStayFileRenames()
        {
            string sOld = Path.Combine(sFiles, "A");
            string sNew = Path.Combine(sFiles, "B");
            sWrite(Path.Combine("B", "x.txt"), "x");
            sWrite(Path.Combine("B", "s", "y.txt"), "y");
            sWrite(Path.Combine("C", "z.txt"), "z");
            List<RenamedPath> lstRenamed = new List<RenamedPath>
            {
                new RenamedPath { sOldFilePath = Path.Combine(sOld, "x.txt"), sNewFilePath = Path.Combine(sNew, "x.txt") },
                new RenamedPath { sOldFilePath = Path.Combine(sOld, "s", "y.txt"), sNewFilePath = Path.Combine(sNew, "s", "y.txt") },
                new RenamedPath { sOldFilePath = Path.Combine(sFiles, "z.txt"), sNewFilePath = Path.Combine(sFiles, "C", "z.txt") }
            };
            RenamedFilesDetector oDetector = new RenamedFilesDetector();

            // Both renames out of A land in the same places under B, so they fold into one rename
            // of A to B; the rename into C stays a file rename.
            List<RenamedPath> lstRefined = oDetector.vDetectRenamedFolder(lstRenamed);
            Assert.Equal(2, lstRefined.Count);
            Assert.Contains(lstRefined, o => o.sOldFilePath == sOld && o.sNewFilePath == sNew);
            Assert.Contains(lstRefined, o => o.sNewFilePath == Path.Combine(sFiles, "C", "z.txt"));

            // A file of the old folder that was deleted, not moved, still has its record.
            CoreStaticMembers.oVersioningManager.AddItem(Path.Combine(sOld, "w.txt"), DateTime.UtcNow, 1, 0);
            // The folder fold no longer applies, so all three file renames are returned.
            Assert.Equal(3, oDetector.vDetectRenamedFolder(lstRenamed).Count);
        }

        [Fact]
        public void DescriptorsSetAsideByAStoppedRunGoBackToTheDuplicateCheck()
        {
            string sDeDup = Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath;
            // This descriptor's extension differs only in case from the usual one.
            File.WriteAllText(Path.Combine(sDeDup, "12.txt._GSxml"), "<OnlineApi/>");
            File.WriteAllText(Path.Combine(sDeDup, "13.txt.gsxml"), "<OnlineApi/>");

            string[] sArrPaths;
            DalvoniaErrorCodes[] errors;
            new PreviousJobRecovery().sArrCheckForPendingCheckDeDupGSXML(out sArrPaths, out errors);

            // Only the file with the differing case is reported, under its renamed path.
            Assert.Equal(Path.Combine(sDeDup, "12.txt.gsxml"), Assert.Single(sArrPaths));
            // There is one error code per returned path, and this one is ERR_OK.
            Assert.Equal(DalvoniaErrorCodes.ERR_OK, Assert.Single(errors));
            // Both files end up with the lower-case extension, and the one already named so is
            // kept.
            Assert.Equal(new[] { "12.txt.gsxml", "13.txt.gsxml" }, Array.ConvertAll(Directory.GetFiles(sDeDup), Path.GetFileName).OrderBy(s => s));
        }
    }
}

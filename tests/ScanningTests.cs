/*
 * Tests for scanning the include list into a backup list, the list's own rules, and the exclude
 * and policy rules. Each test first calls sNewSampleFolder, which copies the sample folder into a
 * fresh temporary folder and initialises the static members from it, so that
 * Settings.GetInstance() reads that copy. Tests that scan build a FilesPopulator over a
 * DataXMLHandler and a BackupList and hand it to nScan. nScan runs the populator and waits for its
 * completion event. lstQueued then reads the queued file names back, sorted. The expected results
 * depend on the files and rule files shipped in the sample folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using DalvoniaSharedLib;
using Xunit;

namespace Dalvonia.Tests
{
    public class ScanningTests
    {
        /// <summary>
        /// A copy of the whole sample data folder (settings, lists and files), loaded as the start
        /// loads it.
        /// </summary>
        internal static string sNewSampleFolder()
        {
            // The sample folder sits four levels above the test output folder. GetFullPath
            // resolves the ".." parts, so the prefix length used below matches the paths that
            // Directory.GetFiles returns.
            string sSample = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../sample"));
            // A GUID in "N" format has no dashes, which gives each test its own empty folder.
            string sFolder = Path.Combine(Path.GetTempPath(), "dalvonia-" + Guid.NewGuid().ToString("N"));
            foreach (string sFile in Directory.GetFiles(sSample, "*", SearchOption.AllDirectories))
            {
                // Stripping the sample prefix keeps the leading separator, so plain concatenation
                // works. For example, sample/files/Documents/report.txt becomes
                // sFolder/files/Documents/report.txt.
                string sTarget = sFolder + sFile.Substring(sSample.Length);
                // CreateDirectory also makes any missing parents and does nothing if the folder
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
                // File.Copy without the overwrite flag throws when the target already exists; the
                // fresh folder means it never does.
                File.Copy(sFile, sTarget);
            }
            // This runs only after every file is in place, because the tests then read settings
            // and paths under sFolder through Settings.GetInstance().
            Program.vInitStaticMembers(sFolder);
            return sFolder;
        }

        /// <summary>
        /// Runs the populator over the include list on its own thread, as the engine's Start does,
        /// and returns the count PopulatorCompletedEvent gave.
        /// </summary>
        private static int nScan(FilesPopulator oPopulator)
        {
            // -1 remains only if the event never fires, and in that case the wait assertion below
            // fails first.
            int nCount = -1;
            // The starting value is true, so the later check for false shows both that the handler
            // ran and what it saw.
            bool bWorkerLetIn = true;
            // The completion handler sets this event; the test thread blocks on it until the
            // populator's thread reports.
            ManualResetEvent mreDone = new ManualResetEvent(false);
            // The end of scan runs before the worker is let in to the list.
            oPopulator.PopulatorCompletedEvent += delegate (int n) { nCount = n; bWorkerLetIn = oPopulator.MrePopulaterStart.WaitOne(0); mreDone.Set(); };
            // The scan runs off the test thread, so nCount and bWorkerLetIn are read only after
            // mreDone has been set.
            oPopulator.Start(true);
            // Waits at most 20 seconds, so a missing event fails the test instead of hanging it.
            Assert.True(mreDone.WaitOne(20000));
            // WaitOne(0) in the handler polls without blocking, so false means MrePopulaterStart
            // was still unset when the count was reported.
            Assert.False(bWorkerLetIn);
            // The start event must then become set afterwards, within the same 20-second bound.
            Assert.True(oPopulator.MrePopulaterStart.WaitOne(20000));
            return nCount;
        }

        /// <summary>
        /// Reads every entry by index up to GetCount and keeps only the bare file names, sorted.
        /// This makes the comparisons independent of queue order; the reason is read but ignored.
        /// </summary>
        private static List<string> lstQueued(BackupList oList)
        {
            List<string> lstNames = new List<string>();
            PendingReason reason;
            for (int i = 0; i < oList.GetCount(); i++)
            {
                lstNames.Add(Path.GetFileName(oList.GetAt(i, out reason).fsiFile.FullName));
            }
            lstNames.Sort();
            return lstNames;
        }

        [Fact]
        public void ResetScanQueuesEveryIncludedNotExcludedFileAndRecordsTheScan()
        {
            string sFolder = sNewSampleFolder();
            // A fresh copy has no successful scan recorded, so the time checked at the end can
            // only come from this scan.
            Assert.Equal(DateTime.MinValue, Settings.GetInstance()._Configurations.LastSuccessScan);
            BackupList oList = new BackupList();
            FilesPopulator oPopulator = new FilesPopulator(new DataXMLHandler(Settings.GetInstance().DataXMLFilePath, oList), oList);
            // DeleteDumpData leaves the list empty and the saved queue gone, as the next test
            // checks, so the scan starts from nothing.
            oList.DeleteDumpData();

            // Three files pass the include and exclude rules; the next assertion names them.
            Assert.Equal(3, nScan(oPopulator));

            // Excluded/secret.txt is excluded by Data.xml, draft.tmp by AutoExclude.xml.
            Assert.Equal(new List<string> { "list.txt", "readme.txt", "report.txt" }, lstQueued(oList));
            // The populator keeps one search directory per included folder, keyed by full path;
            // the sample has two, and Pictures is one of them.
            Assert.Equal(2, oPopulator.dicSearchDirectories.Count);
            Assert.True(oPopulator.dicSearchDirectories.ContainsKey(Path.Combine(sFolder, "files", "Pictures")));
            // The next start's "none" reads the recorded scan time.
            DateTime dtiScan = Settings.Load(sFolder)._Configurations.LastSuccessScan.ToUniversalTime();
            // ToUniversalTime lets the loaded value be compared with UtcNow; the scan must have
            // been recorded within the last minute.
            Assert.InRange(dtiScan, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        }

        [Fact]
        public void ContinueReloadsTheSavedQueueAndTheScanAddsNoDuplicates()
        {
            string sFolder = sNewSampleFolder();
            BackupList oList = new BackupList();
            FilesPopulator oPopulator = new FilesPopulator(new DataXMLHandler(Settings.GetInstance().DataXMLFilePath, oList), oList);
            // The first scan queues the same three files as in the test above.
            nScan(oPopulator);
            string sReport = Path.Combine(sFolder, "files", "Documents", "report.txt");
            // report.txt is already queued. Adding it again with the update flag changes only its
            // reason, so the list keeps three entries.
            oList.AddEntry(new FileInfo(sReport), true, PendingReason.FailedUpload);
            oList.DumpToDisk();
            // The file is deleted after the dump, so the reload below drops the entry whose file
            // no longer exists.
            File.Delete(Path.Combine(sFolder, "files", "Pictures", "readme.txt"));

            BackupList oReloaded = new BackupList();
            // LoadFromDisk returns true only when a saved queue exists; the end of this test shows
            // the false case.
            Assert.True(oReloaded.LoadFromDisk());
            Assert.Equal(new List<string> { "list.txt", "report.txt" }, lstQueued(oReloaded));
            PendingReason reason;
            for (int i = 0; i < 2; i++)
            {
                // The reason survives the dump: report.txt keeps FailedUpload and list.txt keeps
                // NotBackedUp.
                Assert.Equal(oReloaded.GetAt(i, out reason).fsiFile.FullName == sReport ? PendingReason.FailedUpload : PendingReason.NotBackedUp, reason);
            }

            FilesPopulator oNext = new FilesPopulator(new DataXMLHandler(Settings.GetInstance().DataXMLFilePath, oReloaded), oReloaded);
            // The new scan finds the two remaining files, which are already queued, so the count
            // stays at 2 with no duplicates.
            Assert.Equal(2, nScan(oNext));
            Assert.Equal(2, oReloaded.GetCount());

            oReloaded.DeleteDumpData();
            Assert.Equal(0, oReloaded.GetCount());
            // After DeleteDumpData a new list finds nothing to load.
            Assert.False(new BackupList().LoadFromDisk());
        }

        [Fact]
        public void QueueWalkEndsOnceWithNullThenStartsOverAndSurvivesRemovals()
        {
            string sFolder = sNewSampleFolder();
            BackupList oList = new BackupList();
            FileInfo fiA = new FileInfo(Path.Combine(sFolder, "a.txt"));
            FileInfo fiB = new FileInfo(Path.Combine(sFolder, "b.txt"));
            FileInfo fiC = new FileInfo(Path.Combine(sFolder, "c.txt"));
            Assert.True(oList.AddEntry(fiA, false, PendingReason.NotBackedUp));
            Assert.True(oList.AddEntry(fiB, false, PendingReason.RetryVSS));
            Assert.True(oList.AddEntry(fiC, false, PendingReason.NotBackedUp));
            // The same path in upper case is refused, so duplicate checks ignore case.
            Assert.False(oList.AddEntry(new FileInfo(fiA.FullName.ToUpper()), false, PendingReason.FailedCopy));

            PendingReason reason;
            // FetchFirst does not advance the walk: the following FetchNextWithReason still
            // returns a.
            Assert.Same(fiA, oList.FetchFirst().fsiFile);
            Assert.Same(fiA, oList.FetchNextWithReason(out reason).fsiFile);
            Assert.Same(fiB, oList.FetchNextWithReason(out reason).fsiFile);
            Assert.Equal(PendingReason.RetryVSS, reason);
            // Removing an entry already walked past does not make the walk skip one.
            oList.RemoveEntry(fiA);
            Assert.Same(fiC, oList.FetchNextWithReason(out reason).fsiFile);
            // The first walk ends with a single null. The next call starts over at the head, which
            // is now b because a was removed.
            Assert.Null(oList.FetchNextWithReason(out reason));
            BackupItem oB = oList.FetchNextWithReason(out reason);
            Assert.Same(fiB, oB.fsiFile);

            // A processed entry added again with the update flag is taken again, with the new reason.
            oB.enumFileStatus = BackupItemStatus.Processed;
            // AddEntry returns false for a path already queued, but with the update flag it resets
            // the entry to NotProcessed and stores the new reason. Index 0 is b, since a is gone.
            Assert.False(oList.AddEntry(fiB, true, PendingReason.FailedUpload));
            Assert.Equal(BackupItemStatus.NotProcessed, oList.GetAt(0, out reason).enumFileStatus);
            Assert.Equal(PendingReason.FailedUpload, reason);

            // A rename keeps the entry's place under the new path.
            oList.UpateEntryPath(Path.Combine(sFolder, "d.txt"), fiB.FullName, PendingReason.NotBackedUp);
            Assert.Equal(Path.Combine(sFolder, "d.txt"), oList.GetAt(0, out reason).fsiFile.FullName);
            // Two entries remain, so index 2 is past the end and GetAt returns null.
            Assert.Null(oList.GetAt(2, out reason));
        }

        [Fact]
        public void ListRefusesEntriesOnceItsLimitIsReached()
        {
            string sFolder = sNewSampleFolder();
            // The limit is set before the list is built; the list reports it as nMaxEntriesSize.
            Settings.GetInstance().SetValue("AppConfig:MaxBackupListEntries", "2");
            BackupList oList = new BackupList();
            Assert.True(oList.AddEntry(new FileInfo(Path.Combine(sFolder, "a")), false, PendingReason.NotBackedUp));
            Assert.True(oList.AddEntry(new FileInfo(Path.Combine(sFolder, "b")), false, PendingReason.NotBackedUp));
            Assert.False(oList.bBackupListLimitReached);
            // At two entries the third add is refused and the limit flag is raised.
            Assert.False(oList.AddEntry(new FileInfo(Path.Combine(sFolder, "c")), false, PendingReason.NotBackedUp));
            Assert.True(oList.bBackupListLimitReached);
            Assert.Equal(2, oList.nMaxEntriesSize);
            oList.RemoveEntry(new FileInfo(Path.Combine(sFolder, "a")));
            // Removing one entry drops the count below the limit and clears the flag.
            Assert.False(oList.bBackupListLimitReached);
        }

        [Fact]
        public void ExcludeRulesCoverPathsMasksGlobalRulesAndIncludedFiles()
        {
            string sFolder = sNewSampleFolder();
            string sDocs = Path.Combine(sFolder, "files", "Documents");
            File.WriteAllText(Path.Combine(sFolder, "single.txt"), "x");
            File.WriteAllText(Path.Combine(sFolder, "single.tmp"), "x");
            File.WriteAllText(Path.Combine(sDocs, "notes.log"), "x");
            XmlDocument xdoc = new XmlDocument();
            // This replaces the sample include list. It names two single files, includes the
            // Documents folder, and excludes its Excluded subfolder; the type and exclude
            // attributes take the values 0 and 1.
            xdoc.LoadXml("<Data><Item path='single.txt' type='0' exclude='0'/><Item path='single.tmp' type='0' exclude='0'/>"
                + "<Item path='files/Documents' type='1' exclude='0'/><Item path='files/Documents/Excluded' type='1' exclude='1'/></Data>");
            xdoc.Save(Settings.GetInstance().DataXMLFilePath);

            Scanner.ScanOptions oOptions = new Scanner.ScanOptions();
            // The exclude items are read from the Data.xml saved just above, so this call must
            // come after the save.
            oOptions.CreateExcludedPathsList();
            // One mask rule and one full-path rule are added, and both affect only oOptions.
            oOptions.AddGlobalRules(new List<Scanner.GlobalRuleObj> { new Scanner.GlobalRuleObj { sPath = "*.LOG" }, new Scanner.GlobalRuleObj { sPath = Path.Combine(sDocs, "list.txt") } });
            // The excluded folder matches regardless of case.
            Assert.True(oOptions.bIsExcluded(Path.Combine(sDocs, "EXCLUDED", "secret.txt")));
            // Excluded2 only shares a prefix with Excluded, so it is not inside the excluded
            // folder.
            Assert.False(oOptions.bIsExcluded(Path.Combine(sDocs, "Excluded2", "a.txt")));
            // draft.tmp is excluded although no rule given here names it.
            Assert.True(oOptions.bIsExcluded(Path.Combine(sDocs, "draft.tmp")));

            // A folder scan started the way the watcher starts one uses the same rules.
            BackupList oList = new BackupList();
            SearchDir oSearch = new SearchDir(sDocs, oList);
            oSearch.oScanOption = oOptions;
            oSearch.StartSearching(false);
            // Only report.txt remains: notes.log matches the mask, list.txt matches the path rule,
            // and secret.txt and draft.tmp are excluded as above.
            Assert.Equal(new List<string> { "report.txt" }, lstQueued(oList));

            BackupList oScanned = new BackupList();
            nScan(new FilesPopulator(new DataXMLHandler(Settings.GetInstance().DataXMLFilePath, oScanned), oScanned));
            // The populator builds its own rules from the files and never sees the global rules
            // given to oOptions, so list.txt and notes.log are queued. single.tmp is dropped
            // although listed as an include item, and readme.txt is absent because Pictures is no
            // longer included.
            Assert.Equal(new List<string> { "list.txt", "notes.log", "report.txt", "single.txt" }, lstQueued(oScanned));
        }

        [Fact]
        public void PolicyRulesColdStorageItemsAndTheRenameExcludeList()
        {
            string sFolder = sNewSampleFolder();
            DataXMLHandler oRules = new DataXMLHandler(Settings.GetInstance().PolicyXMLFilePath, new BackupList());
            // The lookup matches ".JPG" to the image rules regardless of case.
            FilesExtensions oImages = FilesExtensions.oSearchForExtensionOnFilesLists(".JPG", oRules.DicStreamRulesExtensions);
            Assert.True(oImages.bGenerateThumbnail && oImages.bIsStreamable);
            // The dictionary's own images entry is returned, not a copy.
            Assert.Same(oRules.DicStreamRulesExtensions[FilesExtensionsTypes.Images], oImages);
            Assert.False(FilesExtensions.oSearchForExtensionOnFilesLists(".mp4", oRules.DicStreamRulesExtensions).bGenerateThumbnail);
            // An extension that no stream rule names gives null.
            Assert.Null(FilesExtensions.oSearchForExtensionOnFilesLists(".txt", oRules.DicStreamRulesExtensions));
            Assert.Empty(oRules.lstIncludedFolders);

            ColdStorageValidator oCold = new ColdStorageValidator(Settings.GetInstance()._DalvoniaPaths.DataXMLPath);
            // A file under Pictures counts as cold storage; one under Documents does not.
            Assert.True(oCold.IsColdStorageFile(Path.Combine(sFolder, "files", "Pictures", "readme.txt")));
            Assert.False(oCold.IsColdStorageFile(Path.Combine(sFolder, "files", "Documents", "report.txt")));

            XmlDocument xdocRenEx = new XmlDocument();
            xdocRenEx.Load(Path.Combine(sFolder, "RenEx.xml"));
            string sOutput = Settings.GetInstance()._DalvoniaPaths.RenameAutoExclude;
            // The output path comes from the settings; the result is read back from that file.
            new Policy().GenerateAutoExcludeXML(xdocRenEx, sOutput);
            XmlDocument xdocOut = new XmlDocument();
            xdocOut.Load(sOutput);
            // The first item of the generated list is the run/Temp folder under the data folder.
            Assert.Equal(Path.Combine(sFolder, "run", "Temp"), ((XmlElement)xdocOut.SelectSingleNode("Data/Item")).GetAttribute("path"));
        }
    }
}

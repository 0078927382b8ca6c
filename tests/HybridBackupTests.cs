/*
 * Drives the hybrid-backup part of the backup engine: copying an uploaded file into the local
 * hybrid repository, filtering, size-limit purges and re-indexing from the versioning list. Each
 * test builds an engine over a new data folder with oNewEngine, writes source files under "src"
 * with sNewFile, and describes an upload with oUploaded. The engine's hybrid DB manager sits in a
 * private static field, so it is reached through reflection, both to clear it between tests and to
 * read back its records in lstRecords. Tests that append to files or set file times start the
 * external sh and touch commands, so those must be on the path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Dalvonia.CommonTypes;
using Dalvonia.HybridBackup;
using DalvoniaSharedLib;
using Ionic.Zip;
using Xunit;
using Engine = Dalvonia.BackupManager.BackupManager;

namespace Dalvonia.Tests
{
    public class HybridBackupTests
    {
        /// <summary>
        /// 1,048,576 bytes, used to give seeded DB records sizes in megabytes.
        /// </summary>
        private const ulong MB = 1024 * 1024;
        /// <summary>
        /// Private static field of the engine, read and written by reflection because the tests
        /// cannot reach it otherwise.
        /// </summary>
        private static readonly FieldInfo s_fiHybridDB = typeof(Engine).GetField("_hybridDB", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// Percentages from the re-index progress event; the event may fire on another thread, so
        /// every access locks the list.
        /// </summary>
        private readonly List<int> m_lstReindexProgress = new List<int>();
        /// <summary>
        /// Data folder of the current test, set by oNewEngine and used by sNewFile, so oNewEngine
        /// must run first.
        /// </summary>
        private string m_sFolder;

        /// <summary>
        /// The engine as the start creates it, over a fresh data folder with hybrid on.
        /// </summary>
        private Engine oNewEngine(bool bLimit)
        {
            m_sFolder = SettingsTests.sNewDataFolder();
            Program.vInitStaticMembers(m_sFolder);
            Settings.GetInstance()._Configurations.EnbaleHybridBackup = true;
            Settings.GetInstance()._Configurations.LimitHybridBackupSize = bLimit;
            // The engine keeps its DB manager in a static field: the previous test's one goes.
            s_fiHybridDB.SetValue(null, null);
            Engine oEngine = Program.oCreateBackupManager();
            oEngine.BackupManagerProgressEvent += delegate { };
            oEngine.BackupManagerSendUIStatusEvent += delegate { };
            oEngine.BackupManagerErrorOcurredEvent += delegate { };
            oEngine.BackupManagerCompleteEvent += delegate { };
            oEngine.MainScannerCompletedEvent += delegate { };
            oEngine.WebDeletedfilesRecievedEvent += delegate { };
            oEngine.BackupManagerBackupManagerUserFlagsUpdatedEvent += delegate { };
            oEngine.CheckCache += delegate { };
            oEngine.HybridReindexProgressEvent += delegate (int nPercentage, long lCount, long lSize) { lock (m_lstReindexProgress) m_lstReindexProgress.Add(nPercentage); };
            // Loads the hybrid include/exclude filters from the settings as they are now; a test
            // that changes the filter setting calls it again.
            oEngine.InitializeHybridFiltersManager();
            return oEngine;
        }

        private string sNewFile(string sName, string sContent, DateTime dtiModified)
        {
            string sPath = Path.Combine(m_sFolder, "src", sName);
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllText(sPath, sContent);
            // The modification time is set in UTC because the copy is expected to carry the same
            // time and re-index compares these times.
            File.SetLastWriteTimeUtc(sPath, dtiModified);
            return sPath;
        }

        private static UploadedFileInfo oUploaded(string sPath, int nFlags, string sCachePath)
        {
            FileInfo fi = new FileInfo(sPath);
            UploadedFileInfo info = new UploadedFileInfo();
            // The engine gets the path as Base64 of its UTF-8 bytes, the form it later decodes.
            info.sFileName = Convert.ToBase64String(Encoding.UTF8.GetBytes(sPath));
            info.nFileFlags = nFlags;
            info.lFileSize = fi.Length;
            // The date is sent as a Windows FILETIME (100 ns ticks since 1601, UTC).
            info.lModificationDate = fi.LastWriteTimeUtc.ToFileTimeUtc();
            info.sCachePath = sCachePath;
            return info;
        }

        private static List<HybridDBManager.HybridFileInfo> lstRecords()
        {
            // Records are keyed by DateTime, so the list below comes out in ascending key order.
            SortedDictionary<DateTime, HybridDBManager.HybridFileInfo> files;
            ulong nTotal;
            Assert.True(((HybridDBManager)s_fiHybridDB.GetValue(null)).ReadFileInfo(out files, out nTotal));
            return new List<HybridDBManager.HybridFileInfo>(files.Values);
        }

        [Fact]
        public void UploadedFileIsCopiedZippedWithAesItsTimeAndARecord()
        {
            Engine oEngine = oNewEngine(false);
            // This password is used for the AES encryption of the zipped copy.
            Settings.GetInstance()._OnlineSettings.EncryptionPassword = "pass1";
            DateTime dtiModified = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            string sFile = sNewFile("a.txt", "hybrid content", dtiModified);
            // The cache file holds "packed", 6 bytes; the record's size below comes from it, not
            // from the 14-byte source.
            string sCache = Path.Combine(Settings.GetInstance().BackupCacheFolderPath, "123.txt");
            File.WriteAllText(sCache, "packed");
            // With the compressed and encrypted flags, the copy is written as a ".zip".
            int nFlags = (int)(FileFlags.FlagsNumbers.Compressed | FileFlags.FlagsNumbers.Encrypted);

            string sHybrid = oEngine.ApplyHybridBackup(oUploaded(sFile, nFlags, sCache), sFile, true);

            // The returned path is the one GetHybridPath derives from the same source and flags,
            // so the two must stay in step.
            Assert.Equal(oEngine.GetHybridPath(sFile, nFlags), sHybrid);
            Assert.StartsWith(Settings.GetInstance()._Configurations.HybridBackupFolder, sHybrid);
            Assert.EndsWith("a.txt.zip", sHybrid);
            Assert.Equal(dtiModified, File.GetLastWriteTimeUtc(sHybrid));
            using (ZipFile oZip = ZipFile.Read(sHybrid))
            {
                // The entry inside the zip is named by the bare file name.
                ZipEntry oEntry = oZip["a.txt"];
                Assert.Equal(EncryptionAlgorithm.WinZipAes256, oEntry.Encryption);
                MemoryStream ms = new MemoryStream();
                oEntry.ExtractWithPassword(ms, "pass1");
                Assert.Equal("hybrid content", Encoding.UTF8.GetString(ms.ToArray()));
            }
            // After this call, with its third argument true, the cache file has been deleted.
            Assert.False(File.Exists(sCache));
            HybridDBManager.HybridFileInfo oRecord = Assert.Single(lstRecords());
            Assert.Equal(sFile, oRecord.Path);
            Assert.Equal(nFlags, oRecord.Flags);
            // 6 is the length of "packed", the cache file's size.
            Assert.Equal(6ul, oRecord.FileSize);

            // A block-level delta's copy (".zxd.zip") keeps a record beside the base's; each copy made again replaces only its own.
            int nDeltaFlags = nFlags | (int)FileFlags.FlagsNumbers.DeltaFile;
            Assert.EndsWith("a.txt.zxd.zip", oEngine.ApplyHybridBackup(oUploaded(sFile, nDeltaFlags, ""), sFile, false));
            oEngine.ApplyHybridBackup(oUploaded(sFile, nFlags, ""), sFile, false);
            // The base record is rewritten last, so its key sorts after the delta's: delta flags
            // first, then base flags.
            Assert.Equal(new int[] { nDeltaFlags, nFlags }, lstRecords().ConvertAll(r => r.Flags));

            // A source that grows during its copy leaves neither a copy nor a record.
            string sGrows = sNewFile("grows.txt", "grows", dtiModified);
            // Makes the append happen only once, on the first progress event raised during the
            // copy.
            bool bGrown = false;
            // Another program appends: the copy holds the source shared for reading only.
            oEngine.BackupManagerProgressEvent += delegate { if (!bGrown) { bGrown = true; Process.Start("sh", "-c \"printf more >> '" + sGrows + "'\"").WaitForExit(); } };
            // The engine still returns a path, but no file exists there.
            Assert.False(File.Exists(oEngine.ApplyHybridBackup(oUploaded(sGrows, 0, ""), sGrows, false)));
            Assert.True(bGrown);
            // Still the two records from before; the grown file added none.
            Assert.Equal(2, lstRecords().Count);
        }

        [Fact]
        public void FileFilteredOutOfHybridIsNotCopied()
        {
            Engine oEngine = oNewEngine(false);
            // Two patterns separated by ';': any .tmp file and any path under a folder named skip.
            Settings.GetInstance().SetValue("Hybrid:ExcludedFilters", "*.tmp;*\\skip\\*");
            // Called again because the filters are read when the manager is set up, not on each
            // copy.
            oEngine.InitializeHybridFiltersManager();
            string sTmp = sNewFile("a.tmp", "x", DateTime.UtcNow);
            string sSkipped = sNewFile("skip/b.txt", "x", DateTime.UtcNow);
            string sKept = sNewFile("c.txt", "x", DateTime.UtcNow);

            // A filtered file gives an empty string instead of a copy path.
            Assert.Equal("", oEngine.ApplyHybridBackup(oUploaded(sTmp, 0, ""), sTmp, false));
            Assert.Equal("", oEngine.ApplyHybridBackup(oUploaded(sSkipped, 0, ""), sSkipped, false));
            Assert.True(File.Exists(oEngine.ApplyHybridBackup(oUploaded(sKept, 0, ""), sKept, false)));
            // Only c.txt reached the repository.
            Assert.Single(Directory.GetFiles(Settings.GetInstance()._Configurations.HybridBackupFolder, "*", SearchOption.AllDirectories));
        }

        /// <summary>
        /// A 1 GB limit holding an old 600 MB record and a newer 500 MB one (their copies are
        /// small files; the DB sizes count): a new file does not fit until a purge.
        /// </summary>
        private string[] sArrSeedFullRepository(Engine oEngine)
        {
            // 1 GB limit against 600 + 500 = 1,100 MB already recorded, so even a 3-byte file is
            // over the limit.
            Settings.GetInstance()._Configurations.HybridSizeinGB = 1;
            // A second manager on the engine's DB path writes the seed records directly.
            HybridDBManager oDB = new HybridDBManager(Settings.GetInstance()._DalvoniaPaths.HybridDBPath);
            oDB.CreateDB();
            // The DB and its writers are set up before any InsertFile.
            oDB.CheckInitWriters();
            string[] sArrCopies = new string[2];
            ulong[] nArrSizes = { 600 * MB, 500 * MB };
            for (int i = 0; i < 2; i++)
            {
                string sFile = sNewFile("old" + i + ".txt", "old", DateTime.UtcNow);
                // Each copy goes where the engine itself would look for it, so purging that record
                // deletes this file.
                sArrCopies[i] = oEngine.GetHybridPath(sFile, 0);
                Directory.CreateDirectory(Path.GetDirectoryName(sArrCopies[i]));
                File.Copy(sFile, sArrCopies[i]);
                // The record is keyed by the path hash, with the made-up size; only this DB size
                // counts toward the limit.
                oDB.InsertFile(Dalvonia.BackupManager.HashGenerator.sComputeHashForString(sFile), sFile, nArrSizes[i], 0);
                // Keeps the two records' times apart, so old0 stays the older one.
                Thread.Sleep(2);
            }
            // Closes this manager's connection before the engine uses the DB.
            oDB.DisconnectDB();
            return sArrCopies;
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(1, true)]
        public void LimitPurgesOldestCopiesUntilTheMinimumPurgeSize(int nMinimumGB, bool bNewerPurged)
        {
            Engine oEngine = oNewEngine(true);
            // With 0, the purge stops once the new file fits: dropping the oldest 600 MB leaves
            // 500 MB. With 1 GB, 600 MB freed is not enough, so the 500 MB record also goes (1,100
            // MB freed).
            Settings.GetInstance().SetValue("Hybrid:MinimumSizeToPurgeGB", nMinimumGB.ToString());
            string[] sArrCopies = sArrSeedFullRepository(oEngine);
            string sFile = sNewFile("new.txt", "new", DateTime.UtcNow);

            string sHybrid = oEngine.ApplyHybridBackup(oUploaded(sFile, 0, ""), sFile, false);

            Assert.Equal("new", File.ReadAllText(sHybrid));
            Assert.False(File.Exists(sArrCopies[0]));
            Assert.Equal(bNewerPurged, !File.Exists(sArrCopies[1]));
            Assert.Equal(bNewerPurged ? 1 : 2, lstRecords().Count);
            // A purge stores its date, which later limits how soon another purge may run.
            Assert.NotEmpty(Settings.GetInstance().GetValue("Hybrid:lastPurgeDate", Settings.SettingsType.Local));
        }

        [Theory]
        [InlineData(true, 10)]
        [InlineData(false, 1024 * 1024 * 1024L + 1)]
        public void NoPurgeSoonAfterTheLastAndNoCopyLargerThanTheLimit(bool bRecentPurge, long lFileSize)
        {
            Engine oEngine = oNewEngine(true);
            if (bRecentPurge)
            {
                Settings.GetInstance().SetValue("Hybrid:lastPurgeDate", Settings.sDateToString(DateTime.Now.AddHours(-1)));
            }
            string[] sArrCopies = sArrSeedFullRepository(oEngine);
            string sFile = sNewFile("new.bin", "", DateTime.UtcNow);
            using (FileStream fs = new FileStream(sFile, FileMode.Open))
            {
                // SetLength makes the source exactly lFileSize bytes without writing content.
                fs.SetLength(lFileSize);
            }

            string sHybrid = oEngine.ApplyHybridBackup(oUploaded(sFile, 0, ""), sFile, false);

            Assert.False(File.Exists(sHybrid));
            // Both seeded copies survive, so no purge ran in either case.
            Assert.True(File.Exists(sArrCopies[0]) && File.Exists(sArrCopies[1]));
        }

        [Fact]
        public void ReIndexCopiesWhatTheRepositoryLacksOrHasOlderWithProgress()
        {
            Engine oEngine = oNewEngine(false);
            // File times here keep 100 ns; a time set through File (as on the copies) keeps whole microseconds.
            DateTime dtiModified = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc).AddTicks(1234567);
            string sMissing = sNewFile("missing.txt", "missing", dtiModified);
            string sOlder = sNewFile("older.txt", "older new", dtiModified);
            string sCurrent = sNewFile("current.txt", "current new", dtiModified);
            foreach (string sFile in new string[] { sMissing, sOlder, sCurrent })
            {
                // touch sets the time to the full 100 ns, matching dtiModified exactly.
                Process.Start("touch", "-d '2025-01-02 03:04:05.1234567Z' '" + sFile + "'").WaitForExit();
                // The versioning list is what re-index walks, so each source needs an entry.
                CoreStaticMembers.oVersioningManager.AddItem(sFile, dtiModified, new FileInfo(sFile).Length, 0);
            }
            // The older copy has its record already: copied again, it keeps one record of its whole size.
            oEngine.ApplyHybridBackup(oUploaded(sOlder, 0, ""), sOlder, false);
            foreach (string sFile in new string[] { sOlder, sCurrent })
            {
                string sCopy = oEngine.GetHybridPath(sFile, 0);
                Directory.CreateDirectory(Path.GetDirectoryName(sCopy));
                // The older copy has stale content; the current copy has content unlike its
                // source, so a copy made again would show up.
                File.WriteAllText(sCopy, sFile == sOlder ? "old" : "repository");
                // One copy is dated a day before its source and the other has the same time, so
                // re-index decides by time, not content.
                File.SetLastWriteTimeUtc(sCopy, sFile == sOlder ? dtiModified.AddDays(-1) : dtiModified);
            }

            // Runs on this thread, so the copies are done when it returns.
            oEngine.StartHybridReIndex();

            Assert.Equal("missing", File.ReadAllText(oEngine.GetHybridPath(sMissing, 0)));
            Assert.Equal("older new", File.ReadAllText(oEngine.GetHybridPath(sOlder, 0)));
            Assert.Equal("repository", File.ReadAllText(oEngine.GetHybridPath(sCurrent, 0)));
            // Records for the missing file and the older file; the current copy was never copied,
            // so it has none.
            Assert.Equal(2, lstRecords().Count);
            // 9 is the length of "older new", the whole new content.
            Assert.Equal(9ul, lstRecords().Find(r => r.Path == sOlder).FileSize);
            // Progress may arrive on another thread after return, so this waits up to 5 s for
            // 100%.
            Assert.True(SpinWait.SpinUntil(() => { lock (m_lstReindexProgress) return m_lstReindexProgress.Contains(100); }, 5000));
        }

        [Fact]
        public void AbortedReIndexStopsCopying()
        {
            Engine oEngine = oNewEngine(false);
            // 20 files of 1 MiB each give the abort time to land between chunks.
            string sContent = new string('x', 1024 * 1024);
            for (int i = 0; i < 20; i++)
            {
                string sFile = sNewFile("f" + i + ".txt", sContent, DateTime.UtcNow);
                CoreStaticMembers.oVersioningManager.AddItem(sFile, File.GetLastWriteTimeUtc(sFile), sContent.Length, 0);
            }
            // Empty files, the oldest and so copied last, have no chunk whose copy could see the abort.
            List<string> lstEmpty = new List<string>();
            for (int i = 0; i < 5; i++)
            {
                lstEmpty.Add(sNewFile("e" + i + ".txt", "", DateTime.UtcNow.AddDays(-1)));
                CoreStaticMembers.oVersioningManager.AddItem(lstEmpty[i], File.GetLastWriteTimeUtc(lstEmpty[i]), 0, 0);
            }
            // Re-index runs on its own thread so this thread can abort it.
            Thread oThread = new Thread(oEngine.StartHybridReIndex);
            oThread.Start();
            // The abort event is set once re-index has started, so aborting earlier would have
            // nothing to signal.
            Assert.True(SpinWait.SpinUntil(() => oEngine.AbortHybridReIndexEvent != null, 10000));
            oEngine.AbortHybridReIndexing();
            oThread.Join();

            string sRepository = Settings.GetInstance()._Configurations.HybridBackupFolder;
            // Either nothing was copied yet, or fewer than all 20 large files.
            Assert.True(!Directory.Exists(sRepository) || Directory.GetFiles(sRepository, "*", SearchOption.AllDirectories).Length < 20);
            // The empty files come last, so none of them is reached after the abort.
            Assert.DoesNotContain(lstEmpty, sFile => File.Exists(oEngine.GetHybridPath(sFile, 0)));
            // Re-index clears its abort event when it ends.
            Assert.Null(oEngine.AbortHybridReIndexEvent);
        }
    }
}

/*
 * Exercises the online handlers (Upload, GlobalDeDup, Rename, Delete, RemoveFile), the data
 * archive upload and the online manager's error handling against a storage folder, "run/Storage",
 * inside the data folder. Each test starts from sInit, writes sources with sSource, and describes
 * each data file with a ".gsxml" descriptor from sDescriptor, whose name the engine derives from
 * the source path hash. vSeed puts files into storage through a one-shot Upload, and later
 * handlers act on what it stored. Results are read back with sStorage, or through events whose
 * file names are Base64 of UTF-8 paths, decoded by sDecode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using BririRo;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.ContinueBackupManager;
using Dalvonia.Versioning;
using DalvoniaSharedLib;
using Xunit;

namespace Dalvonia.Tests
{
    public class OnlineTests
    {
        #region Helpers

        static string sInit()
        {
            string sFolder = SettingsTests.sNewDataFolder();
            Program.vInitStaticMembers(sFolder);
            return sFolder;
        }

        internal static string sStorage(string sPath)
        {
            Settings oSettings = Settings.GetInstance();
            // Colons are dropped and leading '/' trimmed, so "/home/u/a.txt" becomes
            // run/Storage/home/u/a.txt and "C:\a.txt" becomes "C\a.txt".
            return Path.Combine(oSettings.sDataFolder, "run", "Storage", sPath.Replace(":", "").TrimStart('/'));
        }

        static string sSource(string sName, string sContent)
        {
            string sPath = Path.Combine(Settings.GetInstance().sDataFolder, "src", sName);
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllText(sPath, sContent);
            return sPath;
        }

        /// <summary>
        /// A descriptor for sSource in sFolder, named as the engine names it; returns the data file
        /// path (the descriptor less ".gsxml").
        /// </summary>
        internal static string sDescriptor(string sFolder, string sSource, string sHash, bool bAbsoluteSource)
        {
            // The data file is named by the source path's hash plus the source extension, as the
            // engine names cached files.
            string sData = Path.Combine(sFolder, HashGenerator.sComputeHashForString(sSource) + Path.GetExtension(sSource));
            XmlDocument doc = new XmlDocument();
            // The template holds every field the handlers read; sizes, hash and date are filled in
            // below.
            doc.LoadXml("<OnlineApi><GSXml><SourcePath/><DestinationPath/><UploadSize/><UncompressedSize/><CompressedSize/><FileHash/><FileModificationDate/><Flags>2</Flags><CallbackPath/></GSXml></OnlineApi>");
            // Seed descriptors name the data file by full path; cache and dedup descriptors give
            // only the file name, found in their own folder.
            doc.SelectSingleNode("//SourcePath").InnerText = bAbsoluteSource ? sData : Path.GetFileName(sData);
            // Destination is the source path without colons, the same form sStorage maps.
            doc.SelectSingleNode("//DestinationPath").InnerText = sSource.Replace(":", "");
            doc.SelectSingleNode("//UploadSize").InnerText = new FileInfo(sSource).Length.ToString();
            doc.SelectSingleNode("//UncompressedSize").InnerText = new FileInfo(sSource).Length.ToString();
            // All three sizes are the source length, because the data file is a plain copy of the
            // source.
            doc.SelectSingleNode("//CompressedSize").InnerText = new FileInfo(sSource).Length.ToString();
            doc.SelectSingleNode("//FileHash").InnerText = sHash;
            // Modification date as a Windows FILETIME in UTC.
            doc.SelectSingleNode("//FileModificationDate").InnerText = File.GetLastWriteTimeUtc(sSource).ToFileTimeUtc().ToString();
            doc.SelectSingleNode("//CallbackPath").InnerText = sSource;
            // The descriptor is the data path plus ".gsxml"; the data file itself is written by
            // the caller.
            doc.Save(sData + ".gsxml");
            return sData;
        }

        static string sDecode(string sBase64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(sBase64));
        }

        /// <summary>
        /// Seeds the storage: the files go through a one-shot Upload of a folder.
        /// </summary>
        static void vSeed(params string[] sArrSources)
        {
            string sFolder = Path.Combine(Settings.GetInstance().sDataFolder, "seed");
            Directory.CreateDirectory(sFolder);
            foreach (string sSource in sArrSources)
            {
                // The hash is "H" plus the file name, so a later descriptor using the same string
                // counts as the same content.
                File.Copy(sSource, sDescriptor(sFolder, sSource, "H" + Path.GetFileName(sSource), true));
            }
            // Handles the whole folder once and returns, so the files are in storage afterwards.
            new Upload(true, false, sFolder).vSendOnlineHandlerRequest(new MachineInfo());
        }

        #endregion

        [Fact]
        public void TheUploadHandlerSendsTheCacheWithSmallFilesBundledAndSavesTheStateWhenStopped()
        {
            sInit();
            string sCache = Settings.GetInstance().BackupCacheFolderPath;
            // Two small files and one of 1,048,577 bytes (1 MiB + 1), which goes alone.
            string[] sArrSources = { sSource("a.txt", "alpha"), sSource("b.txt", "beta"), sSource("big.bin", new string('x', 1024 * 1024 + 1)) };
            foreach (string sSourcePath in sArrSources)
            {
                File.Copy(sSourcePath, sDescriptor(sCache, sSourcePath, "H" + Path.GetFileName(sSourcePath), false));
            }

            // With no arguments, Upload reads the backup cache folder.
            Upload oUpload = new Upload();
            List<UploadedFileInfo[]> lstBatches = new List<UploadedFileInfo[]>();
            oUpload.UploadFilesCompleteEvent += (arrFiles, errorCodes) =>
            {
                Assert.All(errorCodes, e => Assert.Equal(DalvoniaErrorCodes.SUCCESS, e));
                // The data file is deleted only after the engine has had the event.
                Assert.True(File.Exists(arrFiles[0].sCachePath));
                lock (lstBatches) lstBatches.Add(arrFiles);
            };
            // This handler keeps running until stopped, so it gets its own thread.
            Thread oThread = new Thread(() => oUpload.vSendOnlineHandlerRequest(new MachineInfo()));
            oThread.Start();
            // Waits up to 20 s (200 × 100 ms) for two batches.
            for (int i = 0; i < 200 && lstBatches.Count < 2; i++) Thread.Sleep(100);
            // Gives the second batch's cleanup time to finish before the stop.
            Thread.Sleep(300);
            // The abort is the stop that must leave the saved state file behind.
            oThread.Abort();
            oThread.Join();

            // One batch holds both .txt files, the other the large file.
            Assert.Equal(2, lstBatches.Count);
            Assert.Contains(lstBatches, b => b.Length == 2 && sDecode(b[0].sFileName).EndsWith(".txt") && sDecode(b[1].sFileName).EndsWith(".txt"));
            foreach (string sSourcePath in sArrSources)
            {
                Assert.Equal(File.ReadAllText(sSourcePath), File.ReadAllText(sStorage(sSourcePath)));
            }
            // Every data file and descriptor was removed after upload.
            Assert.Empty(Directory.GetFiles(sCache));
            // The state saved on stop.
            Assert.True(File.Exists(Path.Combine(Settings.GetInstance().StatePath, "OnlineManager.dat")));
        }

        [Fact]
        public void TheDuplicateCheckAnswersHeldContentAndHandsTheMissesBack()
        {
            sInit();
            string sDeDup = Settings.GetInstance().DeDupTempFolderPath;
            string sA = sSource("a.txt", "alpha");
            // Stores a.txt with hash "Ha.txt", the content later descriptors refer to.
            vSeed(sA);
            // The held file itself, touched between runs, is already in place.
            sDescriptor(sDeDup, sA, "Ha.txt", false);
            // Same content and the same hash as a.txt, so it should be linked, not uploaded.
            string sCopy = sSource("copy/a.txt", "alpha");
            string sNew = sSource("new.txt", "new");
            string sHeldData = sDescriptor(sDeDup, sCopy, "Ha.txt", false);
            // "Hnew.txt" was never stored, so this one is a miss.
            string sMissData = sDescriptor(sDeDup, sNew, "Hnew.txt", false);
            // A descriptor without a source path is skipped; the others still go.
            File.WriteAllText(Path.Combine(sDeDup, "1.txt.gsxml"), "<OnlineApi><GSXml><DestinationPath>x</DestinationPath></GSXml></OnlineApi>");

            GlobalDeDup oDeDup = new GlobalDeDup();
            List<string> lstHeld = new List<string>();
            string[] sArrMissed = null, sArrGUIDz = null, sArrIDz = null;
            DalvoniaErrorCodes[] arrMissCodes = null;
            bool bCompleted = false;
            oDeDup.UploadFilesCompleteEvent += (arrFiles, errorCodes) => { foreach (UploadedFileInfo f in arrFiles) lstHeld.Add(sDecode(f.sFileName)); };
            oDeDup.DeDuplicationFailedEvent += (names, codes, guids, ids, bRecovery) => { sArrMissed = names; arrMissCodes = codes; sArrGUIDz = guids; sArrIDz = ids; };
            oDeDup.OnlineHandlerActionCompleteEvent += s => bCompleted = true;
            // Runs once and returns, so all events have fired by the next line.
            oDeDup.vSendOnlineHandlerRequest(new MachineInfo());

            // Sorted so the check does not depend on the order the files were handled.
            lstHeld.Sort();
            Assert.Equal(new[] { sA, sCopy }, lstHeld);
            Assert.Equal("alpha", File.ReadAllText(sStorage(sA)));
            Assert.Equal("alpha", File.ReadAllText(sStorage(sCopy)));
            // A held file's descriptor is removed.
            Assert.False(File.Exists(sHeldData + ".gsxml"));
            Assert.Equal(sNew, sDecode(sArrMissed[0]));
            Assert.Equal(DalvoniaErrorCodes.ERR_SERVER_PROTOCOL_DECODE_BACKUP_USAGE_FILE_NOT_BACKUPED, arrMissCodes[0]);
            // The third array returned for a miss carries the data file path, Base64-encoded.
            Assert.Equal(sMissData, sDecode(sArrGUIDz[0]));
            Assert.False(string.IsNullOrEmpty(sArrIDz[0]));
            // A missed descriptor is renamed to "._GSxml" rather than deleted.
            Assert.True(File.Exists(sMissData + "._GSxml"));
            Assert.False(File.Exists(sStorage(sNew)));
            // The descriptor without a source path is left untouched.
            Assert.True(File.Exists(Path.Combine(sDeDup, "1.txt.gsxml")));
            Assert.True(bCompleted);
        }

        [Fact]
        public void RenamesDeletionsAndRemovalsReachTheStorage()
        {
            sInit();
            string sA = sSource("dir/a.txt", "a"), sB = sSource("dir/b.txt", "b"), sC = sSource("c.txt", "c"), sD = sSource("d.txt", "d");
            vSeed(sA, sB, sC, sD);
            // The renamed folder is the old one plus "2", for example "src/dir" to "src/dir2".
            string sDir = Path.GetDirectoryName(sA), sNewDir = sDir + "2";

            // Renaming the folder moves every stored file under it.
            new Rename(new List<RenamedPath> { new RenamedPath { sOldFilePath = sDir, sNewFilePath = sNewDir } }).vSendOnlineHandlerRequest(new MachineInfo());
            Assert.False(File.Exists(sStorage(sA)));
            Assert.Equal("b", File.ReadAllText(sStorage(Path.Combine(sNewDir, "b.txt"))));

            Delete oDelete = new Delete(new List<DeletedFile> { new DeletedFile("1", "1", 1, 0, sC, 0, 0, 0) });
            Dictionary<string, bool> DicStates = null;
            // The result maps each deleted path to whether it went.
            oDelete.OnlineHandleDeleteFilesCompleteEvent += d => DicStates = d;
            oDelete.vSendOnlineHandlerRequest(new MachineInfo());
            Assert.True(DicStates[sC]);
            Assert.False(File.Exists(sStorage(sC)));

            // A deleted folder is queued by its path hash only.
            string sHash = HashGenerator.sComputeHashForString(sNewDir).ToString();
            // Empty path with the hash of the renamed folder; a.txt under it disappears from
            // storage.
            new Delete(new List<DeletedFile> { new DeletedFile(sHash, sHash, 0, 0, "", 0, 0, 0) }).vSendOnlineHandlerRequest(new MachineInfo());
            Assert.False(File.Exists(sStorage(Path.Combine(sNewDir, "a.txt"))));

            // RemoveFile takes plain source paths.
            new RemoveFile(new List<string> { sD }).vSendOnlineHandlerRequest(new MachineInfo());
            Assert.False(File.Exists(sStorage(sD)));

            // x moved onto y: y's old content is not held any more, so z with it is not linked to x's.
            string sX = sSource("x.txt", "x"), sY = sSource("y.txt", "y"), sZ = sSource("z.txt", "y");
            vSeed(sX, sY);
            new Rename(new List<RenamedPath> { new RenamedPath { sOldFilePath = sX, sNewFilePath = sY } }).vSendOnlineHandlerRequest(new MachineInfo());
            sDescriptor(Settings.GetInstance().DeDupTempFolderPath, sZ, "Hy.txt", false);
            // After the rename, y's storage holds x's content, so "Hy.txt" matches nothing and z
            // is not stored.
            new GlobalDeDup().vSendOnlineHandlerRequest(new MachineInfo());
            Assert.False(File.Exists(sStorage(sZ)));
        }

        [Fact]
        public void FilesRemovedFromTheStorageByHandAndChangedUserFlagsAreReportedOnce()
        {
            sInit();
            string sA = sSource("a.txt", "a");
            vSeed(sA, sSource("b.txt", "b"));
            // a.txt is removed from storage directly, without going through any handler.
            File.Delete(sStorage(sA));
            // Account.xml in storage carries the user flags the handler reports.
            File.WriteAllText(sStorage("Account.xml"), "<Account><UserFlags>5</UserFlags></Account>");

            List<string> lstDeleted = new List<string>();
            List<int> lstFlags = new List<int>();
            // Two runs: each change must be reported in the first run only.
            for (int i = 0; i < 2; i++)
            {
                GlobalDeDup oDeDup = new GlobalDeDup();
                oDeDup.OnlineHandlerWebDeletedFilesCompleteEvent += l => lstDeleted.AddRange(l);
                oDeDup.OnlineHandlerUserFlagsUpdatedEvent += n => lstFlags.Add(n);
                oDeDup.vSendOnlineHandlerRequest(new MachineInfo());
            }
            // Reported in storage form: a leading '/' and the path without colons.
            Assert.Equal(new[] { "/" + sA.Replace(":", "").TrimStart('/') }, lstDeleted);
            Assert.Equal(new[] { 5 }, lstFlags);
        }

        [Fact]
        public void TheSettingsArchiveIsUploadedAndItsDateSaved()
        {
            string sFolder = sInit();
            // Builds the data archive and uploads it to storage in one call.
            new BackupDataArchiveManager().ArchiveBackupData();

            string[] sArrArchives = Directory.GetFiles(sStorage("DalvoniaDataArchive"), "*.zip");
            Assert.Single(sArrArchives);
            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(sArrArchives[0]))
            {
                Assert.True(zip.ContainsEntry("Settings.xml"));
            }
            // The temporary files used to build the archive are gone.
            Assert.Empty(Directory.GetFiles(Settings.GetInstance().TempFolderPath));
            // Reloads settings from disk, so the date checked below is the one saved to file.
            Settings.Load(sFolder).LoadArchiveConfig();
            Assert.True((DateTime.Now - Settings.GetInstance().archiveConfig.lastArchiveUploadDate).TotalMinutes < 5);
        }

        [Fact]
        public void StorageAndPluginFailuresAreReportedAndAnInvalidSessionIsRetried()
        {
            string sFolder = sInit();
            string sSeed = Path.Combine(sFolder, "seed");
            Directory.CreateDirectory(sSeed);
            string sA = sSource("a.txt", "a");
            // Seed descriptor with the data file given by full path.
            File.Copy(sA, sDescriptor(sSeed, sA, "Ha", true));
            List<DalvoniaErrorCodes> lstErrors = new List<DalvoniaErrorCodes>();

            // The storage folder cannot be made: a lost storage.
            File.WriteAllText(Path.Combine(sFolder, "run", "Storage"), "not a folder");
            Upload oUpload = new Upload(true, false, sSeed);
            oUpload.OnlineHandlerErrorEvent += (e, s) => lstErrors.Add(e);
            oUpload.vSendOnlineHandlerRequest(new MachineInfo());
            // The failed storage is reported once, as TestConnectionInternalError.
            Assert.Equal(DalvoniaErrorCodes.TestConnectionInternalError, Assert.Single(lstErrors));
            // The descriptor stays, so the file can be sent later.
            Assert.Single(Directory.GetFiles(sSeed, "*.gsxml"));

            // A plugin class that does not exist.
            Settings.GetInstance().SetValue("Online:PluginClass", "StorageStandIn.NoSuchClient");
            // Re-initialised so the changed plugin class is read.
            Program.vInitStaticMembers(sFolder);
            lstErrors.Clear();
            GlobalDeDup oDeDup = new GlobalDeDup();
            oDeDup.OnlineHandlerErrorEvent += (e, s) => lstErrors.Add(e);
            oDeDup.vSendOnlineHandlerRequest(new MachineInfo());
            Assert.Equal(DalvoniaErrorCodes.OnlineServiceInstanceCreationError, Assert.Single(lstErrors));

            // An invalid session pauses the OM; the retry makes a new client and resumes.
            Settings.GetInstance().SetValue("Online:PluginClass", "StorageStandIn.StorageClient");
            // Re-initialised with a plugin class that exists.
            Program.vInitStaticMembers(sFolder);
            lstErrors.Clear();
            // The settings file passed here does not exist.
            DalvoniaOnlineManager oOM = new DalvoniaOnlineManager(Path.Combine(sFolder, "none.xml"));
            oOM.OnlineHandlerErrorEvent += (e, s) => lstErrors.Add(e);
            oOM.vSendErrorMessage(DalvoniaErrorCodes.OnlineInvalidSessionException, "session expired");
            // An invalid session reaches listeners as TestConnectionInternalError.
            Assert.Equal(DalvoniaErrorCodes.TestConnectionInternalError, Assert.Single(lstErrors));
            FieldInfo fiTimer = typeof(DalvoniaOnlineManager).GetField("oInvalidSessionResumeTimer", BindingFlags.NonPublic | BindingFlags.Instance);
            // The resume timer may be created on another thread, so this waits up to 5 s for it.
            for (int i = 0; i < 50 && fiTimer.GetValue(oOM) == null; i++) Thread.Sleep(100);
            System.Timers.Timer oTimer = (System.Timers.Timer)fiTimer.GetValue(oOM);
            ManualResetEvent oResume = (ManualResetEvent)typeof(DalvoniaOnlineManager).GetField("ResumeSignal", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oOM);
            // 30 minutes is 1,800,000 ms.
            Assert.Equal(30 * 60 * 1000, oTimer.Interval);
            // The resume signal is reset, so the manager is paused.
            Assert.False(oResume.WaitOne(0));
            // Calls the private elapsed handler directly with the timer as sender and null event
            // args, instead of waiting 30 minutes.
            typeof(DalvoniaOnlineManager).GetMethod("oInvalidSessionResumeTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(oOM, new object[] { oTimer, null });
            Assert.True(oResume.WaitOne(0));
            // The resume sets the signal and stops the timer, so it fires only once.
            Assert.False(oTimer.Enabled);
        }
    }
}

/*
 * Tests of the compressor plugin (FilesCompressor) and of the engine's packing of files the
 * storage lacks, each on a fresh data folder from SettingsTests.sNewDataFolder.
 * Program.vInitStaticMembers runs first in every test, since the engine, the plugin and the paths
 * asserted on read CoreStaticMembers.oSettings. Completions raised by the plugin are recorded in
 * lstCompleted as "<code> <path>" strings, in the order they arrive, and each test compares that
 * list. vStorageLacks feeds the engine the failed-dedup answer through reflection, and
 * byteArrUnzip opens the single-entry zips the compressor writes; BlockLevelTests reuses
 * byteArrUnzip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using DalvoniaSharedLib;
using Ionic.Zip;
using Xunit;

namespace Dalvonia.Tests
{
    public class CompressorTests
    {
        /// <summary>
        /// Filled by vRecord and by the engine's error handler; xUnit makes a new instance for each
        /// test, so it starts empty.
        /// </summary>
        private readonly List<string> lstCompleted = new List<string>();

        #region Helpers

        private void vRecord(DalvoniaErrorCodes enumCode, string sFile)
        {
            // Gives, for example, "ERR_OK /data/files/Documents/report.txt" or
            // "SelectedFileUnavailable /data/files/gone.txt".
            lstCompleted.Add((enumCode == DalvoniaErrorCodes.ERR_OK ? "ERR_OK" : enumCode.ToString()) + " " + sFile);
        }

        private static string sB64(string s)
        {
            // Base64 of the UTF-8 bytes: vStorageLacks passes the source and dedup paths to the
            // engine in this form.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        private static string sWriteSource(string sFolder, string sName, int nSize)
        {
            string sPath = Path.Combine(sFolder, "files", sName);
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            byte[] data = new byte[nSize];
            // Seeded with the size, so a given size always gives the same bytes; random bytes
            // barely compress, which the size bound below relies on.
            new Random(nSize).NextBytes(data);
            File.WriteAllBytes(sPath, data);
            return sPath;
        }

        /// <summary>
        /// The engine of the start, with the compressor's events recorded; its settings come
        /// from the engine's own vResetCompressorBackupDestination.
        /// </summary>
        private BackupManager.BackupManager oNewEngine(bool bIsCES)
        {
            BackupManager.BackupManager oEngine = Program.oCreateBackupManager();
            IBackupPlugin oPlugin = oEngine.CompressorBackupPlugin;
            oPlugin.ReportedProgressEvent += delegate (string s, double d, double w) { };
            // Errors land in the same list as completions, so a test asserting the exact list also
            // fails on any error the plugin raises.
            oPlugin.BakupPluginErrorOcurredEvent += delegate (DalvoniaErrorCodes c, string s) { lstCompleted.Add("error " + c); };
            oPlugin.FileProcessingCompletedEvent += delegate (string s, DalvoniaErrorCodes c, bool b) { vRecord(c, s); };
            // Runs after the handlers are attached; bIsCES selects the CES destination that the
            // CES test checks.
            oEngine.vResetCompressorBackupDestination(bIsCES);
            return oEngine;
        }

        /// <summary>
        /// What the online manager hands the engine for a file the storage lacks: the descriptor
        /// renamed to DeDupTemp\H&lt;ext&gt;._GSxml and the failed-dedup arrays.
        /// </summary>
        private static void vStorageLacks(BackupManager.BackupManager oEngine, string sSource, string sFileID)
        {
            // Name is <hash of the source path><source extension>, for example the hash followed
            // by ".txt" for report.txt.
            string sDeDupName = Path.Combine(CoreStaticMembers.oSettings.DeDupTempFolderPath, HashGenerator.sComputeHashForString(sSource) + Path.GetExtension(sSource));
            // A minimal descriptor: only the callback path, which the engine carries into the
            // cached file's .gsxml.
            File.WriteAllText(sDeDupName + "._GSxml", "<OnlineApi><GSXml><CallbackPath>" + sSource + "</CallbackPath></GSXml></OnlineApi>");
            // Arguments are parallel one-element arrays (encoded source paths, error codes,
            // encoded dedup names, file IDs) and a final false.
            typeof(BackupManager.BackupManager).GetMethod("oCheckDeDupOnlineHandler_DeDuplicationFailedEvent", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(oEngine, new object[] {
                new string[] { sB64(sSource) },
                new DalvoniaErrorCodes[] { DalvoniaErrorCodes.ERR_SERVER_PROTOCOL_DECODE_BACKUP_USAGE_FILE_NOT_BACKUPED },
                new string[] { sB64(sDeDupName) }, new string[] { sFileID }, false });
        }

        internal static byte[] byteArrUnzip(string sZipPath, string sPassword)
        {
            using (ZipFile oZip = ZipFile.Read(sZipPath))
            using (MemoryStream ms = new MemoryStream())
            {
                // Every zip the compressor writes holds the one file; ExtractWithPassword takes
                // null for an unencrypted zip.
                Assert.Equal(1, oZip.Count);
                oZip[0].ExtractWithPassword(ms, sPassword);
                return ms.ToArray();
            }
        }

        private FilesCompressor oNewPlugin(string sFolder, string sPassword, int nBufferSize)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(Path.Combine(sFolder, "CompressorSettings.xml"));
            // Only the loaded document is changed, not the settings file; a small buffer gives
            // more progress reports per file.
            xdoc.SelectSingleNode("Root/Settings/CopyBufferSize").InnerText = nBufferSize.ToString();
            // Gives "True" or "False", matching whether a password was passed.
            xdoc.SelectSingleNode("Root/Settings/IsEncrypted").InnerText = (sPassword != null).ToString();
            xdoc.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText = sPassword ?? "";
            FilesCompressor oPlugin = new FilesCompressor();
            // bSetSettings returns false on settings it rejects; the tests need a plugin that
            // accepted them.
            Assert.True(oPlugin.bSetSettings(xdoc));
            oPlugin.FileProcessingCompletedEvent += delegate (string s, DalvoniaErrorCodes c, bool b) { vRecord(c, s); };
            return oPlugin;
        }

        #endregion

        [Fact]
        public void AFileTheStorageLacksEndsInTheBackupCacheEncryptedWithItsDescriptor()
        {
            string sFolder = SettingsTests.sNewDataFolder();
            Program.vInitStaticMembers(sFolder);
            // Set after the static members are loaded, and read by the engine when it packs the
            // file.
            Settings.GetInstance()._OnlineSettings.EncryptionPassword = "secret";
            BackupManager.BackupManager oEngine = oNewEngine(false);
            string sSource = sWriteSource(sFolder, "Documents/report.txt", 300000);

            vStorageLacks(oEngine, sSource, "77");

            string sCached = Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, HashGenerator.sComputeHashForString(sSource) + ".txt");
            // Exactly one completion, with ERR_OK, for the source path, not for the dedup name.
            Assert.Equal(new[] { "ERR_OK " + sSource }, lstCompleted);
            // The cache file is named by the source hash and extension, and only the online
            // password opens it.
            Assert.Equal(File.ReadAllBytes(sSource), byteArrUnzip(sCached, "secret"));
            // Random data does not shrink, so the bound allows only the zip and encryption
            // overhead.
            Assert.True(new FileInfo(sCached).Length < 300000 + 1000);
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(sCached + ".gsxml");
            Assert.Equal(sSource, xdoc.SelectSingleNode("OnlineApi/GSXml/CallbackPath").InnerText);
            // The renamed descriptor is consumed; nothing stays in DeDupTemp.
            Assert.Empty(Directory.GetFiles(CoreStaticMembers.oSettings.DeDupTempFolderPath));

            // Each answered file frees its duplicate-check slot, one that is gone before its packing too.
            Semaphore oSlots = (Semaphore)typeof(BackupManager.BackupManager).GetField("oDeDupTempLimitSemaphore", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(oEngine);
            // WaitOne(0) takes a free slot without waiting; true shows the answered file gave its
            // slot back.
            Assert.True(oSlots.WaitOne(0));
            // The source no longer exists, yet the slot must still be released and DeDupTemp
            // emptied.
            vStorageLacks(oEngine, Path.Combine(sFolder, "files", "gone.vhd"), "78");
            Assert.True(oSlots.WaitOne(0));
            Assert.Empty(Directory.GetFiles(CoreStaticMembers.oSettings.DeDupTempFolderPath));
        }

        [Fact]
        public void WithCesOnFilesArePackedUnderTheHdguidFolderAndAnsweredByTheCesHandler()
        {
            string sFolder = SettingsTests.sNewDataFolder();
            // The CES settings are written before the static members are built, as these read them
            // once at init.
            Settings.Load(sFolder).SetValue("CES:CESEnabled", "True");
            Settings.GetInstance().SetValue("CES:CESDrive", Path.Combine(sFolder, "run", "CES"));
            Settings.GetInstance().SetValue("CES:CESPass", "cespass");
            Settings.GetInstance().SetValue("Online:EncryptionPassword", "online");
            Program.vInitStaticMembers(sFolder);
            string sHDGUID = CoreStaticMembers.oCSHandler.HDGUID;
            // A second init must keep the same HDGUID, since packed files are stored under a
            // folder of that name.
            Program.vInitStaticMembers(sFolder);
            Assert.Equal(sHDGUID, CoreStaticMembers.oCSHandler.HDGUID);
            BackupManager.BackupManager oEngine = oNewEngine(true);
            string sSource = sWriteSource(sFolder, "Documents/plan.doc", 5000);

            vStorageLacks(oEngine, sSource, "91");

            string sPacked = Path.Combine(sFolder, "run", "CES", "Dalvonia", sHDGUID, HashGenerator.sComputeHashForString(sSource) + ".doc");
            // Packed with the CES password, not the online one set above.
            Assert.Equal(File.ReadAllBytes(sSource), byteArrUnzip(sPacked, "cespass"));
            Assert.Equal("cespass", CoreStaticMembers.oCSHandler.FilesEncryptionPWD);
            // The file ID from the failed-dedup answer is recorded in the CES folder's index.
            Assert.Contains("ID=\"91\"", File.ReadAllText(Path.Combine(Path.GetDirectoryName(sPacked), "CSEFiles.xml")));
            Assert.Empty(Directory.GetFiles(CoreStaticMembers.oSettings.DeDupTempFolderPath));
            // With CES on, the backup cache is bypassed.
            Assert.Empty(Directory.GetFiles(CoreStaticMembers.oSettings.BackupCacheFolderPath));

            CSEFile oFile = CoreStaticMembers.oCSHandler.oGetOnlineInfoForCSEFile(sSource);
            Assert.Equal(5000, oFile.OnlineFile.FileSize);
            Assert.Equal(new FileInfo(sSource).LastWriteTimeUtc, DateTime.FromFileTimeUtc(oFile.OnlineFile.FileModifcationDate));
            // The recorded flags are exactly Compressed and Encrypted.
            Assert.Equal((uint)(FileFlags.FlagsNumbers.Compressed | FileFlags.FlagsNumbers.Encrypted), oFile.OnlineFile.FileFlags);
            // A path never packed has no CES record.
            Assert.Null(CoreStaticMembers.oCSHandler.oGetOnlineInfoForCSEFile(sSource + ".other"));
        }

        [Fact]
        public void ThumbnailsOfAnImageAreMadeInTheTempFolderWithTheirDescriptorsAndHashes()
        {
            string sFolder = SettingsTests.sNewDataFolder();
            Program.vInitStaticMembers(sFolder);
            string sImage = Path.Combine(sFolder, "photo.png");
            using (Bitmap bmp = new Bitmap(1200, 800))
            {
                bmp.Save(sImage, System.Drawing.Imaging.ImageFormat.Png);
            }

            ThumbnailsManager.ThumbnailsManager oThumbs = new ThumbnailsManager.ThumbnailsManager(sImage);
            oThumbs.vGenerateThumbs();

            string sSmall = Path.Combine(CoreStaticMembers.oSettings.TempFolderPath, HashGenerator.sComputeHashForString(sImage) + ".Sgsthumb");
            using (Image img = Image.FromFile(sSmall))
            {
                // 1200x800 gives a 90x60 small thumbnail, the same 3:2 shape.
                Assert.Equal(new Size(90, 60), img.Size);
            }
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(sSmall + ".gsxml");
            // The descriptor holds the hash in upper case.
            Assert.Equal(oThumbs.sSmallThumbHash.ToUpper(), xdoc.SelectSingleNode("OnlineApi/GSXml/FileHash").InnerText);
            Assert.Equal("True", xdoc.SelectSingleNode("OnlineApi/GSXml/IsThumbnail").InnerText);
            Assert.NotEqual("", oThumbs.sLargeThumbHash);
            // Four files in the temp folder: the small thumbnail and its descriptor among them.
            Assert.Equal(4, Directory.GetFiles(CoreStaticMembers.oSettings.TempFolderPath).Length);

            // Not an image: no thumbnail, no hash, nothing left behind.
            ThumbnailsManager.ThumbnailsManager oNone = new ThumbnailsManager.ThumbnailsManager(Path.Combine(sFolder, "Data.xml"));
            // A file that is not an image leaves the hash empty and adds no file.
            oNone.vGenerateThumbs();
            Assert.Equal("", oNone.sSmallThumbHash);
            Assert.Equal(4, Directory.GetFiles(CoreStaticMembers.oSettings.TempFolderPath).Length);
        }

        [Fact]
        public void AnUnreadableSourceIsReportedAndWritesNothing()
        {
            string sFolder = SettingsTests.sNewDataFolder();
            Program.vInitStaticMembers(sFolder);
            FilesCompressor oPlugin = oNewPlugin(sFolder, null, 4096);
            oPlugin.ReportedProgressEvent += delegate (string s, double d, double w) { };
            string sMissing = Path.Combine(sFolder, "files", "gone.txt");
            bool bAborted;

            // A missing source returns no cache path and reports SelectedFileUnavailable without
            // aborting.
            Assert.Equal("", oPlugin.vProcessFile(new FileInfo(sMissing), "1", false, out bAborted));
            Assert.False(bAborted);
            string sSource = sWriteSource(sFolder, "here.txt", 10);
            // Here the second path, which does not exist, is the one read; the failure,
            // SelectedFileNotFoundInVolume, is reported under the first.
            Assert.Equal("", oPlugin.vProcessFile(sSource, sMissing, "2", false, out bAborted));

            Assert.Equal(new[] { "SelectedFileUnavailable " + sMissing, "SelectedFileNotFoundInVolume " + sSource }, lstCompleted);
            Assert.Empty(Directory.GetFiles(CoreStaticMembers.oSettings.BackupCacheFolderPath));
        }

        [Fact]
        public void APauseMidFileLeavesNoPartialFileAndAsksForARetryWhileAnAbortDoesNot()
        {
            string sFolder = SettingsTests.sNewDataFolder();
            Program.vInitStaticMembers(sFolder);
            FilesCompressor oPlugin = oNewPlugin(sFolder, null, 1024);
            string sSource = sWriteSource(sFolder, "big.bin", 20000);
            // 0 pauses, 1 aborts this file, 2 lets it run; the first two act once, inside the 10
            // to 20 progress window.
            int nMode = 0;
            oPlugin.ReportedProgressEvent += delegate (string s, double d, double w)
            {
                if (d > 10 && d < 20 && nMode < 2)
                {
                    // The upper-cased path still stops the file, so the abort matches the path
                    // without regard to case.
                    if (nMode == 1) oPlugin.vAbortFile(sSource.ToUpper()); else oPlugin.vPause();
                }
            };
            bool bAborted;

            // A pause stops the file, returns no path and sets bAborted, which asks for the file
            // to be run again; no partial cache file and no completion event remain.
            Assert.Equal("", oPlugin.vProcessFile(new FileInfo(sSource), "b", false, out bAborted));
            Assert.True(bAborted);
            Assert.Empty(Directory.GetFiles(CoreStaticMembers.oSettings.BackupCacheFolderPath));
            Assert.Empty(lstCompleted);

            oPlugin.vResume();
            nMode = 1;
            Assert.Equal("", oPlugin.vProcessFile(new FileInfo(sSource), "b", false, out bAborted));
            // An abort also returns no path but leaves bAborted false, so the file is not retried.
            Assert.False(bAborted);

            // The abort stopped that file only: the next one runs to its end.
            nMode = 2;
            string sCached = oPlugin.vProcessFile(new FileInfo(sSource), "b", false, out bAborted);
            // The abort applied to one run only: the third run produces a complete zip.
            Assert.Equal(File.ReadAllBytes(sSource), byteArrUnzip(sCached, null));
        }

        [Fact]
        public void BlockLevelSourcesKeepTheirKindInTheDescriptorAndCopyOnlyWritesTheBaseUnchanged()
        {
            string sFolder = SettingsTests.sNewDataFolder();
            Program.vInitStaticMembers(sFolder);
            FilesCompressor oPlugin = oNewPlugin(sFolder, null, 4096);
            oPlugin.ReportedProgressEvent += delegate (string s, double d, double w) { };
            string sOriginal = sWriteSource(sFolder, "mail.pst", 6000);
            string sDelta = sWriteSource(sFolder, "mail.delta", 700);
            bool bAborted;

            // The final true is the copy-only mode: the base is written uncompressed, at the given
            // path plus the original's extension.
            string sBase = oPlugin.vProcessFile(sOriginal, sOriginal, Path.Combine(sFolder, "base", "mail"), false, out bAborted, null, true);
            Assert.Equal(Path.Combine(sFolder, "base", "mail.pst"), sBase);
            Assert.Equal(File.ReadAllBytes(sOriginal), File.ReadAllBytes(sBase));

            // A rdiff delta described as its original: the delta's bytes, the original's path, a
            // cost of 700 in place of its size, and the ".zxd" suffix.
            CompressorFileInfo info = new CompressorFileInfo() { SourceFileInfo = new FileInfo(sDelta), sOriginalFilePath = sOriginal, bIsBlockLevel = true, bIsBlockLevelRSync = true, bUseThisFileCost = true, nFileCost = 700, sCustomExtension = ".zxd" };
            string sCached = oPlugin.vProcessFile(info, Path.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, "9.zxd"), true, out bAborted);

            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(sCached + ".gsxml");
            // SourcePath keeps only the cache file's name.
            Assert.Equal("9.zxd", xdoc.SelectSingleNode("OnlineApi/GSXml/SourcePath").InnerText);
            Assert.EndsWith("mail.pst.zxd", xdoc.SelectSingleNode("OnlineApi/GSXml/DestinationPath").InnerText);
            // FileCost is the given cost, while UploadSize below is the packed file's length.
            Assert.Equal("700", xdoc.SelectSingleNode("OnlineApi/GSXml/FileCost").InnerText);
            Assert.Equal(new FileInfo(sCached).Length.ToString(), xdoc.SelectSingleNode("OnlineApi/GSXml/UploadSize").InnerText);
            FileFlags.FlagsNumbers enumExpected = FileFlags.FlagsNumbers.Compressed | FileFlags.FlagsNumbers.BlockLevel | FileFlags.FlagsNumbers.DeltaFile | FileFlags.FlagsNumbers.RSyncDelta;
            Assert.Equal(((int)enumExpected).ToString(), xdoc.SelectSingleNode("OnlineApi/GSXml/Flags").InnerText);
            // Both runs report under the original's path, not under the delta's.
            Assert.Equal(new[] { "ERR_OK " + sOriginal, "ERR_OK " + sOriginal }, lstCompleted);
        }
    }
}

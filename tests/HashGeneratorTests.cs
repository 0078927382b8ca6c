/*
 * Checks that a hash built from blocks fed one after another equals the hash of the whole content,
 * and that path hashes are the same for equal paths and differ for different ones. It also checks
 * that the file plugin, loaded from the settings XML written into a fresh data folder, gives the
 * same hash through its FileInfo overload and its two-path overload.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Dalvonia.BackupManager;
using DalvoniaSharedLib;
using Xunit;

namespace Dalvonia.Tests
{
    public class HashGeneratorTests
    {
        [Fact]
        public void BlocksGiveTheMd5OfTheWholeContentAndPathKeysAreStable()
        {
            byte[] data = Encoding.UTF8.GetBytes("hello world");
            HashGenerator oHash = new HashGenerator(new MD5CryptoServiceProvider());
            // Only the first 5 bytes ("hello") go in, with the final flag false, so the hash is
            // not closed yet.
            oHash.vComputeSubHash(data, 5, false);
            // The 6 remaining bytes (" world") are copied into their own array so the closing call
            // reads them from index 0.
            byte[] rest = new byte[6];
            System.Array.Copy(data, 5, rest, 0, 6);
            oHash.vComputeSubHash(rest, 6, true);
            // The expected text is the MD5 of all 11 bytes, so the split feed must match a
            // one-shot hash of the whole string.
            Assert.Equal("5eb63bbbe01eeed093cb22bb8f5acdc3", oHash.ToString());

            Assert.Equal(HashGenerator.sComputeHashForString(@"C:\a\b.txt"), HashGenerator.sComputeHashForString(@"C:\a\b.txt"));
            Assert.NotEqual(HashGenerator.sComputeHashForString(@"C:\a\b.txt"), HashGenerator.sComputeHashForString(@"C:\a\c.txt"));
        }

        [Fact]
        public void ThePluginGivesTheSameHashReadDirectlyOrThroughTheSnapshotPath()
        {
            string sFolder = SettingsTests.sNewDataFolder();
            Program.vInitStaticMembers(sFolder);
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(Path.Combine(sFolder, "HashGeneratorSettings.xml"));
            FilesHashGenerator oPlugin = new FilesHashGenerator();
            Assert.True(oPlugin.bSetSettings(xdoc));
            // No-op handlers give both plugin events a subscriber; only the returned hashes are
            // checked.
            oPlugin.ReportedProgressEvent += delegate (string s, double d, double w) { };
            oPlugin.FileProcessingCompletedEvent += delegate (string s, DalvoniaErrorCodes c, bool b) { };
            string sFile = Path.Combine(sFolder, "mail.pst");
            File.WriteAllText(sFile, "hello world");
            bool bAborted;

            Assert.Equal("5eb63bbbe01eeed093cb22bb8f5acdc3", oPlugin.vProcessFile(new FileInfo(sFile), "", false, out bAborted));
            Assert.Equal("5eb63bbbe01eeed093cb22bb8f5acdc3", oPlugin.vProcessFile(sFile, sFile, "", false, out bAborted));
        }
    }
}

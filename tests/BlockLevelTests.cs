using System;
using System.Diagnostics;
using System.IO;
using Dalvonia.DeltaManagers;
using Dalvonia.xDeltaManager;
using Xunit;

namespace Dalvonia.Tests
{
    public class BlockLevelTests
    {
        private static string sNewBlockLevelFile(out string sFolder)
        {
            sFolder = SettingsTests.sNewDataFolder();
            Program.vInitStaticMembers(sFolder);
            string sFile = Path.Combine(sFolder, "disk.vhd");
            byte[] data = new byte[6 * 1024 * 1024];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(sFile, data);
            return sFile;
        }

        private static void vChange(string sFile)
        {
            using (FileStream fs = new FileStream(sFile, FileMode.Open))
            {
                fs.Seek(3 * 1024 * 1024, SeekOrigin.Begin);
                fs.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
            }
        }

        private static void vRun(string sProgram, string sArguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo(sProgram, sArguments) { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void XdeltaFileGoesAsBaseThenAsSmallDeltaThatRebuildsIt()
        {
            string sFolder;
            string sFile = sNewBlockLevelFile(out sFolder);
            Assert.Equal(BlockLevelManager.BlockLevelType.xDelta, BlockLevelManager.GetBlockLevelType(sFile));
            xdeltaManager oManager = new xdeltaManager();

            // First run: no base yet, the engine starts a new version and the compressor copies
            // the file to the base path.
            Assert.Equal(BlockLevelManager.UseXdeltaOnFileReturnCodes.StartNewVersion, oManager.IsUseXdeltaOnFile(sFile));
            string sBase = xdeltaManager.GetBaseFilePath(sFile);
            Assert.StartsWith(Settings.GetInstance()._DalvoniaPaths.JobFolder, sBase);
            Assert.EndsWith(".vhd", sBase);
            File.Copy(sFile, sBase);

            vChange(sFile);
            Assert.Equal(BlockLevelManager.UseXdeltaOnFileReturnCodes.UseXdelta, oManager.IsUseXdeltaOnFile(sFile));
            string sDelta;
            Assert.Equal(xdeltaManager.ErrorCodes.Success, oManager.DoxDelta(sFile, out sDelta, sFile));
            Assert.True(new FileInfo(sDelta).Length < 10000);

            string sRebuilt = Path.Combine(sFolder, "rebuilt");
            vRun("xdelta3", "-d -s \"" + sBase + "\" \"" + sDelta + "\" \"" + sRebuilt + "\"");
            Assert.Equal(File.ReadAllBytes(sFile), File.ReadAllBytes(sRebuilt));

            // The upload of the base clears the delta and keeps the base.
            oManager.RemoveDeltaResidues(sFile, true);
            Assert.False(File.Exists(sDelta));
            Assert.True(File.Exists(sBase));
        }

        [Fact]
        public void RsyncFileGoesAsSignatureThenAsSmallDeltaThatRebuildsIt()
        {
            string sFolder;
            string sFile = sNewBlockLevelFile(out sFolder);
            Settings.GetInstance().SetValue("Configurations:BlockLevelType", "Rsync");
            Assert.Equal(BlockLevelManager.BlockLevelType.Rsync, BlockLevelManager.GetBlockLevelType(sFile));
            RSyncManager oManager = new RSyncManager();
            string sOriginal = Path.Combine(sFolder, "original");
            File.Copy(sFile, sOriginal);

            string sSignature;
            Assert.Equal(RSyncManager.ErrorCodes.SuccessSignatureCreated, oManager.DoRsync(sFile, out sSignature));
            Assert.Equal(RSyncManager.GetSignatureFilePath(sFile), sSignature);

            vChange(sFile);
            string sDelta;
            Assert.Equal(RSyncManager.ErrorCodes.SuccessDeltaCreated, oManager.DoRsync(sFile, out sDelta, sFile));
            Assert.Equal(oManager.GetDeltaFilePath(sFile), sDelta);
            Assert.True(new FileInfo(sDelta).Length < 100000);

            string sRebuilt = Path.Combine(sFolder, "rebuilt");
            vRun("rdiff", "patch \"" + sOriginal + "\" \"" + sDelta + "\" \"" + sRebuilt + "\"");
            Assert.Equal(File.ReadAllBytes(sFile), File.ReadAllBytes(sRebuilt));

            oManager.RemoveDeltaResidues(sFile, true);
            Assert.False(File.Exists(sDelta));
            Assert.True(File.Exists(sSignature));
            oManager.RemoveDeltaResidues(sFile, false);
            Assert.False(File.Exists(sSignature));
        }

        [Fact]
        public void MissingBaseAndFailingProgramsGiveErrorsAndLeaveNoDelta()
        {
            string sFolder;
            string sFile = sNewBlockLevelFile(out sFolder);
            xdeltaManager oXManager = new xdeltaManager();
            string sOutput;

            // Base missing: new base needed.
            Assert.Equal(xdeltaManager.ErrorCodes.ErrFailFindBase, oXManager.DoxDelta(sFile, out sOutput));
            Assert.Equal(string.Empty, sOutput);

            // xdelta3 fails on an unreadable volume path.
            File.Copy(sFile, xdeltaManager.GetBaseFilePath(sFile));
            Assert.Equal(xdeltaManager.ErrorCodes.ErrFailedxDelta, oXManager.DoxDelta(sFile, out sOutput, Path.Combine(sFolder, "gone.vhd")));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(xdeltaManager.GetBaseFilePath(sFile)), "*.xd3"));

            // Base removed after a delta (a new version starts, the residues go with it).
            Assert.Equal(xdeltaManager.ErrorCodes.Success, oXManager.DoxDelta(sFile, out sOutput));
            oXManager.RemoveDeltaResidues(sFile, false);
            Assert.False(File.Exists(sOutput));
            Assert.Equal(BlockLevelManager.UseXdeltaOnFileReturnCodes.StartNewVersion, oXManager.IsUseXdeltaOnFile(sFile));
            Assert.Equal(xdeltaManager.ErrorCodes.ErrFailFindBase, oXManager.DoxDelta(sFile, out sOutput));

            // rdiff fails on a damaged signature.
            RSyncManager oRManager = new RSyncManager();
            File.WriteAllText(RSyncManager.GetSignatureFilePath(sFile), "not a signature");
            Assert.Equal(RSyncManager.ErrorCodes.ErrFailedDelta, oRManager.DoRsync(sFile, out sOutput));
            Assert.False(File.Exists(oRManager.GetDeltaFilePath(sFile)));
        }
    }
}

using System;
using System.IO;
using Dalvonia.DeltaManagers;
using Dalvonia.xDeltaManager;
using Xunit;

namespace Dalvonia.Tests
{
    public class BlockLevelTests
    {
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

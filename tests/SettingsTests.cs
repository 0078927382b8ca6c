/*
 * Loads a copy of the sample settings files through Settings.Load and checks the derived paths,
 * the value lookups and the defaults. It then saves the hybrid configuration and reads it back
 * through a second Load. sNewDataFolder copies only the top-level XML files of the sample and does
 * not initialise the static members, so this test uses only its own Settings instance.
 */
using System;
using System.IO;
using DalvoniaSharedLib;
using Xunit;

namespace Dalvonia.Tests
{
    public class SettingsTests
    {
        internal static string sNewDataFolder()
        {
            string sFolder = Path.Combine(Path.GetTempPath(), "dalvonia-" + Guid.NewGuid().ToString("N"));
            foreach (string sFile in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../sample"), "*.xml"))
            {
                // This call runs on every pass but has an effect only the first time; if the
                // sample has no XML files, the folder is never created.
                Directory.CreateDirectory(sFolder);
                File.Copy(sFile, Path.Combine(sFolder, Path.GetFileName(sFile)));
            }
            return sFolder;
        }

        [Fact]
        public void SettingsXmlIsReadWithPathsUnderTheDataFolderAndValuesWrittenBack()
        {
            string sFolder = sNewDataFolder();
            Settings oSettings = Settings.Load(sFolder);

            Assert.Equal(Path.Combine(sFolder, "run", "BackupCache"), oSettings.BackupCacheFolderPath);
            // The dedup temporary folder exists once Load returns, although the copy contains only
            // XML files.
            Assert.True(Directory.Exists(oSettings.DeDupTempFolderPath));
            Assert.Equal("5000", oSettings.GetValue("AppConfig:MaxCacheCount", Settings.SettingsType.Dynamic));
            // A key missing from the settings gives null rather than an error.
            Assert.Null(oSettings.GetValue("AppConfig:NoSuchValue", Settings.SettingsType.Dynamic));
            Assert.Null(oSettings._OnlineSettings.EncryptionPassword);
            Assert.Equal(eunmCPUMode.TurboMode, oSettings.CPUMode);
            Assert.Contains(".pst", oSettings.GetForcedBlockLevelExts());

            DateTime dtiPurge = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            oSettings.hybridConfig.lastPurgeDate = dtiPurge;
            // The purge date reaches disk only through SaveHybridConfig, and is read back only
            // through LoadHybridConfig on a fresh Load.
            oSettings.SaveHybridConfig();
            Settings oReloaded = Settings.Load(sFolder);
            oReloaded.LoadHybridConfig();
            // The date is compared in UTC, so the check does not depend on the kind of DateTime
            // stored.
            Assert.Equal(dtiPurge, oReloaded.hybridConfig.lastPurgeDate.ToUniversalTime());
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;

namespace Dalvonia.DeltaManagers
{
	/// <summary>
	/// The common part of the two block-level engines: which engine a file uses, where the
	/// base and signature files are kept, and how the delta programs (xdelta3, rdiff) are run.
	/// </summary>
	public class BlockLevelManager
	{
		#region Members

		// Base, signature and delta files are kept in this folder under the job folder, named by
		// the hash of the file's full path plus its extension.
		private const string sBlockLevelFolderName = "BlockLevel";

		#endregion

		#region Engine Choice

		/// <summary>
		/// The engine a block-level file uses: Configurations:BlockLevelType in Settings.xml
		/// ("Rsync" or "xDelta"); xdelta when the key is missing.
		/// </summary>
		public static BlockLevelManager.BlockLevelType GetBlockLevelType(string sPath)
		{
			string sType = Settings.GetInstance().GetValue("Configurations:BlockLevelType", Settings.SettingsType.CONFIGURATION);
			if (string.Equals(sType, BlockLevelType.Rsync.ToString(), StringComparison.OrdinalIgnoreCase))
			{
				return BlockLevelType.Rsync;
			}
			return BlockLevelType.xDelta;
		}

		#endregion

		#region Helpers

		/// <summary>
		/// The block-level file of sPath with the given suffix: BlockLevel\H&lt;ext&gt;&lt;suffix&gt;.
		/// </summary>
		protected static string sGetBlockLevelFilePath(string sPath, string sSuffix)
		{
			string sFolder = Path.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, sBlockLevelFolderName);
			Directory.CreateDirectory(sFolder);
			return Path.Combine(sFolder, HashGenerator.sComputeHashForString(sPath).ToString() + Path.GetExtension(sPath) + sSuffix);
		}

		/// <summary>
		/// Runs a delta program and waits for it; true when it exits with 0. Its error output is
		/// logged on failure.
		/// </summary>
		protected static bool bRunProgram(string sProgram, params string[] sArrArguments)
		{
			string sArguments = "\"" + string.Join("\" \"", sArrArguments) + "\"";
			try
			{
				ProcessStartInfo oStartInfo = new ProcessStartInfo(sProgram, sArguments)
				{
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardError = true
				};
				using (Process oProcess = Process.Start(oStartInfo))
				{
					string sError = oProcess.StandardError.ReadToEnd();
					oProcess.WaitForExit();
					if (oProcess.ExitCode != 0)
					{
						CoreStaticMembers.ologger.LogError(sProgram + " " + sArguments + " failed with exit code " + oProcess.ExitCode + ": " + sError);
						return false;
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogException("Failed to run " + sProgram + " " + sArguments, ex);
				return false;
			}
		}

		/// <summary>
		/// Deletes each file that exists.
		/// </summary>
		protected static void vDeleteFiles(params string[] sArrFiles)
		{
			foreach (string sFile in sArrFiles)
			{
				if (File.Exists(sFile))
				{
					File.Delete(sFile);
				}
			}
		}

		#endregion

		#region Enums

		public enum BlockLevelType
		{
			xDelta,
			Rsync
		}

		public enum UseXdeltaOnFileReturnCodes
		{
			UseXdelta,
			StartNewVersion
		}

		#endregion
	}
}

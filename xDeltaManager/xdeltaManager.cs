using System.IO;
using Dalvonia.CommonTypes;
using Dalvonia.DeltaManagers;

namespace Dalvonia.xDeltaManager
{
	/// <summary>
	/// Block-level backup with xdelta3: the first backup of a file keeps a copy of it as the base
	/// (written by the compressor at GetBaseFilePath), later backups send the xdelta3 delta of the
	/// file against that base.
	/// </summary>
	public class xdeltaManager : BlockLevelManager
	{
		#region Members

		private const string sXDeltaProgram = "xdelta3";
		private const string sDeltaSuffix = ".xd3";

		#endregion

		#region Paths

		/// <summary>
		/// The base copy of sPath: BlockLevel\H&lt;ext&gt; under the job folder.
		/// </summary>
		public static string GetBaseFilePath(string sPath)
		{
			return sGetBlockLevelFilePath(sPath, string.Empty);
		}

		private static string sGetDeltaFilePath(string sPath)
		{
			return sGetBlockLevelFilePath(sPath, sDeltaSuffix);
		}

		#endregion

		#region Delta

		/// <summary>
		/// UseXdelta when the file has a base to encode against, else a new version (a new base)
		/// must be started.
		/// </summary>
		public BlockLevelManager.UseXdeltaOnFileReturnCodes IsUseXdeltaOnFile(string sPath)
		{
			if (File.Exists(GetBaseFilePath(sPath)))
			{
				return UseXdeltaOnFileReturnCodes.UseXdelta;
			}
			return UseXdeltaOnFileReturnCodes.StartNewVersion;
		}

		/// <summary>
		/// Encodes the file (read from sVolumePath when given) against its base with xdelta3.
		/// Success gives the delta's path in sOutputPath.
		/// </summary>
		public xdeltaManager.ErrorCodes DoxDelta(string sPath, out string sOutputPath, string sVolumePath = null)
		{
			sOutputPath = string.Empty;
			string sBaseFilePath = GetBaseFilePath(sPath);
			if (!File.Exists(sBaseFilePath))
			{
				CoreStaticMembers.ologger.LogToFile("xDelta base file not found for: " + sPath);
				return ErrorCodes.ErrFailFindBase;
			}

			string sSourcePath = string.IsNullOrEmpty(sVolumePath) ? sPath : sVolumePath;
			string sDeltaFilePath = sGetDeltaFilePath(sPath);
			if (!bRunProgram(sXDeltaProgram, "-e", "-f", "-s", sBaseFilePath, sSourcePath, sDeltaFilePath))
			{
				vDeleteFiles(sDeltaFilePath);
				return ErrorCodes.ErrFailedxDelta;
			}

			CoreStaticMembers.ologger.LogToFile("xDelta created for: " + sPath + " (" + new FileInfo(sDeltaFilePath).Length + " bytes)");
			sOutputPath = sDeltaFilePath;
			return ErrorCodes.Success;
		}

		/// <summary>
		/// Deletes the delta output of sPath; the base too unless bDeltaOnly.
		/// </summary>
		public void RemoveDeltaResidues(string sPath, bool bDeltaOnly)
		{
			vDeleteFiles(sGetDeltaFilePath(sPath));
			if (!bDeltaOnly)
			{
				vDeleteFiles(GetBaseFilePath(sPath));
			}
		}

		#endregion

		#region Enums

		public enum ErrorCodes
		{
			Success,
			ErrFailFindBase,
			ErrFailedxDelta,
			ErrStartNewVersion
		}

		#endregion
	}
}

using System.IO;
using Dalvonia.CommonTypes;

namespace Dalvonia.DeltaManagers
{
	/// <summary>
	/// Block-level backup with rdiff: the first backup of a file keeps its rdiff signature, later
	/// backups send the rdiff delta of the file against that signature.
	/// </summary>
	public class RSyncManager : BlockLevelManager
	{
		#region Members

		private const string sRDiffProgram = "rdiff";
		private const string sSignatureSuffix = ".sig";
		private const string sDeltaSuffix = ".rsd";

		#endregion

		#region Paths

		/// <summary>
		/// The signature of sPath: BlockLevel\H&lt;ext&gt;.sig under the job folder.
		/// </summary>
		public static string GetSignatureFilePath(string sPath)
		{
			return sGetBlockLevelFilePath(sPath, sSignatureSuffix);
		}

		/// <summary>
		/// The last delta of sPath: BlockLevel\H&lt;ext&gt;.rsd under the job folder.
		/// </summary>
		public string GetDeltaFilePath(string sPath)
		{
			return sGetBlockLevelFilePath(sPath, sDeltaSuffix);
		}

		#endregion

		#region Delta

		/// <summary>
		/// Without a signature, creates it from the file (SuccessSignatureCreated, sOutputPath the
		/// signature); with one, creates the delta of the file against it (SuccessDeltaCreated,
		/// sOutputPath the delta). The file is read from sVolumePath when given.
		/// </summary>
		public RSyncManager.ErrorCodes DoRsync(string sPath, out string sOutputPath, string sVolumePath = null)
		{
			sOutputPath = string.Empty;
			string sSourcePath = string.IsNullOrEmpty(sVolumePath) ? sPath : sVolumePath;
			string sSignatureFilePath = GetSignatureFilePath(sPath);

			if (!File.Exists(sSignatureFilePath))
			{
				if (!bRunProgram(sRDiffProgram, "-f", "signature", sSourcePath, sSignatureFilePath))
				{
					vDeleteFiles(sSignatureFilePath);
					return ErrorCodes.ErrFailedSignature;
				}
				CoreStaticMembers.ologger.LogToFile("RSync signature created for: " + sPath);
				sOutputPath = sSignatureFilePath;
				return ErrorCodes.SuccessSignatureCreated;
			}

			string sDeltaFilePath = GetDeltaFilePath(sPath);
			if (!bRunProgram(sRDiffProgram, "-f", "delta", sSignatureFilePath, sSourcePath, sDeltaFilePath))
			{
				vDeleteFiles(sDeltaFilePath);
				return ErrorCodes.ErrFailedDelta;
			}
			CoreStaticMembers.ologger.LogToFile("RSync delta created for: " + sPath + " (" + new FileInfo(sDeltaFilePath).Length + " bytes)");
			sOutputPath = sDeltaFilePath;
			return ErrorCodes.SuccessDeltaCreated;
		}

		/// <summary>
		/// Deletes the delta of sPath; the signature too unless bDeltaOnly.
		/// </summary>
		public void RemoveDeltaResidues(string sPath, bool bDeltaOnly)
		{
			vDeleteFiles(GetDeltaFilePath(sPath));
			if (!bDeltaOnly)
			{
				vDeleteFiles(GetSignatureFilePath(sPath));
			}
		}

		#endregion

		#region Enums

		public enum ErrorCodes
		{
			SuccessSignatureCreated,
			SuccessDeltaCreated,
			ErrFailedSignature,
			ErrFailedDelta
		}

		#endregion
	}
}

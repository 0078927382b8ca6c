using System;
using System.Collections.Generic;
using System.IO;
using Dalvonia.CommonTypes;
using DalvoniaSharedLib;

namespace Dalvonia.BackupManager
{
	/// <summary>
	/// Picks up what a stopped run left half done.
	/// </summary>
	public class PreviousJobRecovery
	{
		public PreviousJobRecovery()
		{
		}

		/// <summary>
		/// A descriptor the duplicate check had set aside (DeDupTemp\*._GSxml) but whose file was
		/// never compressed goes back to *.gsxml, so the next duplicate check takes it again. Gives
		/// the new descriptor paths and, for each, ERR_OK or Failure.
		/// </summary>
		public void sArrCheckForPendingCheckDeDupGSXML(out string[] sArrGsxmlFilePath, out DalvoniaErrorCodes[] error)
		{
			List<string> lstPaths = new List<string>();
			List<DalvoniaErrorCodes> lstErrors = new List<DalvoniaErrorCodes>();
			foreach (string sFile in Directory.GetFiles(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath))
			{
				if (string.Compare(Path.GetExtension(sFile), "._gsxml", true) != 0)
				{
					continue;
				}
				string sGsxml = sFile.Substring(0, sFile.Length - "._gsxml".Length) + ".gsxml";
				lstPaths.Add(sGsxml);
				try
				{
					File.Move(sFile, sGsxml);
					lstErrors.Add(DalvoniaErrorCodes.ERR_OK);
					CoreStaticMembers.ologger.LogToFile("PreviousJobRecovery ... pending descriptor back to " + sGsxml);
				}
				catch (Exception ex)
				{
					lstErrors.Add(DalvoniaErrorCodes.Failure);
					CoreStaticMembers.ologger.LogException("PreviousJobRecovery ... cannot restore " + sFile, ex);
				}
			}
			sArrGsxmlFilePath = lstPaths.ToArray();
			error = lstErrors.ToArray();
		}
	}
}

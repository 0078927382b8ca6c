using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using DalvoniaSharedLib;

namespace Dalvonia.BackupManager
{
	public class PreviousJobRecovery
	{
		public PreviousJobRecovery()
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
		public void sArrCheckForPendingCheckDeDupGSXML(out string[] sArrGsxmlFilePath, out DalvoniaErrorCodes[] error)
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
	}
}

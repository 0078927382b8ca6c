using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Dalvonia.DataXMlHandler;

namespace Dalvonia.CommonTypes
{
	public class FilesPopulator
	{
		public FilesPopulator(DataXMLHandler currentIncludeHandler, BackupList backupList)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}
		public ManualResetEvent MrePopulaterStart;
		public int nPopulatedCount;
		public event FilesPopulator.PopulatorCompleted PopulatorCompletedEvent;
		public void Start(bool b)
		{
			throw new NotImplementedException("Scanning and the backup list");
		}

		public delegate void PopulatorCompleted(int nPopulationCount);
	}
}

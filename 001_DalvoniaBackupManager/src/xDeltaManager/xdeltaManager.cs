using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Dalvonia.DeltaManagers;

namespace Dalvonia.xDeltaManager
{
	public class xdeltaManager
	{
		public xdeltaManager()
		{
			throw new NotImplementedException("Block-level deltas with xdelta3 and rdiff");
		}
		public xdeltaManager.ErrorCodes DoxDelta(string sPath, out string sOutputPath, string sVolumePath = null)
		{
			throw new NotImplementedException("Block-level deltas with xdelta3 and rdiff");
		}
		public static string GetBaseFilePath(string sPath)
		{
			throw new NotImplementedException("Block-level deltas with xdelta3 and rdiff");
		}
		public BlockLevelManager.UseXdeltaOnFileReturnCodes IsUseXdeltaOnFile(string sPath)
		{
			throw new NotImplementedException("Block-level deltas with xdelta3 and rdiff");
		}
		public void RemoveDeltaResidues(string sPath, bool b)
		{
			throw new NotImplementedException("Block-level deltas with xdelta3 and rdiff");
		}

		public enum ErrorCodes
		{
			ErrFailedxDelta,
			ErrFailFindBase,
			ErrStartNewVersion,
			Success
		}
	}
}

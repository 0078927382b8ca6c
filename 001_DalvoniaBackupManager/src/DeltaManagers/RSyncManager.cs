using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.DeltaManagers
{
	public class RSyncManager
	{
		public RSyncManager()
		{
			throw new NotImplementedException("Block-level deltas with xdelta3 and rdiff");
		}
		public RSyncManager.ErrorCodes DoRsync(string sPath, out string sOutputPath, string sVolumePath = null)
		{
			throw new NotImplementedException("Block-level deltas with xdelta3 and rdiff");
		}
		public string GetDeltaFilePath(string sPath)
		{
			throw new NotImplementedException("Block-level deltas with xdelta3 and rdiff");
		}
		public static string GetSignatureFilePath(string sPath)
		{
			throw new NotImplementedException("Block-level deltas with xdelta3 and rdiff");
		}
		public void RemoveDeltaResidues(string sPath, bool b)
		{
			throw new NotImplementedException("Block-level deltas with xdelta3 and rdiff");
		}

		public enum ErrorCodes
		{
			SuccessDeltaCreated,
			SuccessSignatureCreated
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.DeltaManagers
{
	public class BlockLevelManager
	{
		public static BlockLevelManager.BlockLevelType GetBlockLevelType(string sPath)
		{
			throw new NotImplementedException("Block-level deltas with xdelta3 and rdiff");
		}

		public enum BlockLevelType
		{
			Rsync
		}

		public enum UseXdeltaOnFileReturnCodes
		{
			UseXdelta
		}
	}
}

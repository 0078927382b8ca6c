using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public class VersioningInfo
	{
		public ulong m_flags;
		public long m_llSize;
		public DateTime m_ModDate;
		public string m_sItemFullPath;

		public class CompareFilesByModDateDescending : IComparer<VersioningInfo>
		{
			public int Compare(VersioningInfo x, VersioningInfo y)
			{
				throw new NotImplementedException("Versioning records, deletions and renames");
			}
		}

		public static class InfoFlags
		{
			public const ulong bIsFullOriginal = 1;
		}
	}
}

using System;
using System.Collections.Generic;

namespace DalvoniaSharedLib
{
	/// <summary>
	/// The record of the last backed-up version of one file.
	/// </summary>
	public class VersioningInfo
	{
		#region Members
		/// <summary>The file flags of the uploaded version, plus the InfoFlags bits.</summary>
		public ulong m_flags;
		public long m_llSize;
		/// <summary>UTC write time of the backed-up version.</summary>
		public DateTime m_ModDate;
		public string m_sItemFullPath;
		/// <summary>UTC time the version was recorded.</summary>
		public DateTime m_BackupDate;
		#endregion

		public class CompareFilesByModDateDescending : IComparer<VersioningInfo>
		{
			public int Compare(VersioningInfo x, VersioningInfo y)
			{
				return y.m_ModDate.CompareTo(x.m_ModDate);
			}
		}

		/// <summary>
		/// Bits the versioning manager adds above the 32 bits of the file flags.
		/// </summary>
		public static class InfoFlags
		{
			/// <summary>A full copy of the file (not only an rsync delta) is in the storage.</summary>
			public const ulong bIsFullOriginal = 0x100000000;
		}
	}
}

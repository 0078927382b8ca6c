using System;

namespace DalvoniaSharedLib
{
	/// <summary>
	/// Bits of VersioningInfo.m_flags, the same bits as the file flags of the uploaded version.
	/// </summary>
	[Flags]
	public enum VersionFlags : ulong
	{
		VF_RSYNC = 1024,
		VF_IS_COLD_STORAGE = 0x40000
	}
}

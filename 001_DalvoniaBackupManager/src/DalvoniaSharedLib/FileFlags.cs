using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaSharedLib
{
	public class FileFlags
	{
		public FileFlags(int nFlags)
		{
		}
		public FileFlags()
		{
		}
		public int Flags;
		public bool IsColdStorage;
		public bool IsCompressed;
		public bool IsEncrypted;
		public bool IsHasThumb;
		public bool IsHybrid;
		public bool IsLargeThumb;
		public bool IsSmallThumb;

		public enum FlagsNumbers
		{
			BlockLevel,
			Compressed,
			DeltaFile,
			Encrypted,
			RSyncDelta
		}
	}
}

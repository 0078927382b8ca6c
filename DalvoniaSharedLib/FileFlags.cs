/*
 * Reads and writes single bits of one int value: each getter tests that its bit is set, and each
 * setter ORs the bit in or masks it out, leaving the other bits intact.
 */
namespace DalvoniaSharedLib
{
	/// <summary>
	/// The Flags value of a file's descriptor, one bit per property.
	/// </summary>
	public class FileFlags
	{
		public int Flags;

		public FileFlags(int nFlags)
		{
			Flags = nFlags;
		}

		/// <summary>
		/// Flags starts at 0, so every property reads false.
		/// </summary>
		public FileFlags()
		{
		}

		public bool IsEncrypted { get { return bGet(FlagsNumbers.Encrypted); } set { vSet(FlagsNumbers.Encrypted, value); } }
		public bool IsCompressed { get { return bGet(FlagsNumbers.Compressed); } set { vSet(FlagsNumbers.Compressed, value); } }
		public bool IsHasThumb { get { return bGet(FlagsNumbers.HasThumb); } set { vSet(FlagsNumbers.HasThumb, value); } }
		public bool IsSmallThumb { get { return bGet(FlagsNumbers.SmallThumb); } set { vSet(FlagsNumbers.SmallThumb, value); } }
		public bool IsLargeThumb { get { return bGet(FlagsNumbers.LargeThumb); } set { vSet(FlagsNumbers.LargeThumb, value); } }
		public bool IsHybrid { get { return bGet(FlagsNumbers.Hybrid); } set { vSet(FlagsNumbers.Hybrid, value); } }
		public bool IsColdStorage { get { return bGet(FlagsNumbers.ColdStorage); } set { vSet(FlagsNumbers.ColdStorage, value); } }

		private bool bGet(FlagsNumbers flag)
		{
			// For example, Flags 6 gives IsCompressed true (6 & 2 == 2) and IsEncrypted false (6 &
			// 1 == 0).
			return (Flags & (int)flag) == (int)flag;
		}

		private void vSet(FlagsNumbers flag, bool bValue)
		{
			// Setting IsEncrypted on 6 gives 7, and clearing it on 7 gives 6 again.
			Flags = bValue ? (Flags | (int)flag) : (Flags & ~(int)flag);
		}

		public enum FlagsNumbers
		{
			Encrypted = 1,
			Compressed = 2,
			HasThumb = 4,
			SmallThumb = 8,
			LargeThumb = 16,
			/// <summary>
			/// BlockLevel, DeltaFile and RSyncDelta have no property here and are reached only
			/// through Flags.
			/// </summary>
			BlockLevel = 32,
			DeltaFile = 64,
			Hybrid = 128,
			RSyncDelta = 1024,
			ColdStorage = 0x40000
		}
	}
}

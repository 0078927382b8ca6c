using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dalvonia.BackupManager
{
	/// <summary>
	/// Content hashes (fed block by block, read with ToString as lower-case hex) and the
	/// 64-bit path key used by the versioning records, rename lists and cache names.
	/// </summary>
	public class HashGenerator
	{
		#region Members

		private readonly HashAlgorithm m_oAlgorithm;

		#endregion

		public HashGenerator(HashAlgorithm algorithm)
		{
			m_oAlgorithm = algorithm;
		}

		public byte[] byteArrComputeHash(Stream stream)
		{
			return m_oAlgorithm.ComputeHash(stream);
		}

		public static ulong sComputeHashForString(string s)
		{
			using (MD5 md5 = MD5.Create())
			{
				return BitConverter.ToUInt64(md5.ComputeHash(Encoding.UTF8.GetBytes(s)), 0);
			}
		}

		public void vComputeSubHash(byte[] buffer, int nCount, bool bIsFinalBlock)
		{
			if (bIsFinalBlock)
			{
				m_oAlgorithm.TransformFinalBlock(buffer, 0, nCount);
			}
			else
			{
				m_oAlgorithm.TransformBlock(buffer, 0, nCount, null, 0);
			}
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			foreach (byte b in m_oAlgorithm.Hash)
			{
				sb.Append(b.ToString("x2"));
			}
			return sb.ToString();
		}
	}
}

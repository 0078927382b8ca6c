using System;
using System.Collections.Generic;
using System.IO;
using Dalvonia.CommonTypes;
using Mono.Data.Sqlite;

namespace Dalvonia.HybridBackup
{
	/// <summary>
	/// The hybrid repository DB: one SQLite table of the files copied into the repository. Inserts
	/// and deletes go into one open transaction, which ForceCommitTransactions commits.
	/// </summary>
	public class HybridDBManager
	{
		#region Members

		private readonly object m_oLock = new object();
		private string m_sDBPath;
		private SqliteConnection m_oConnection;
		private SqliteTransaction m_oTransaction;

		#endregion

		public HybridDBManager(string sDBPath)
		{
			m_sDBPath = sDBPath;
		}

		#region Connection

		/// <summary>
		/// Creates the DB file and its Files table.
		/// </summary>
		public void CreateDB()
		{
			lock (m_oLock)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_sDBPath)));
				vOpen();
				using (SqliteCommand cmd = new SqliteCommand("CREATE TABLE IF NOT EXISTS Files (FileID INTEGER PRIMARY KEY AUTOINCREMENT, PathHash INTEGER NOT NULL, Path TEXT NOT NULL, FileSize INTEGER NOT NULL, Flags INTEGER NOT NULL, TimeAdded INTEGER NOT NULL)", m_oConnection))
				{
					cmd.ExecuteNonQuery();
				}
				CoreStaticMembers.ologger.LogToFile("Hybrid DB created: " + m_sDBPath);
			}
		}

		public void ConnectDB()
		{
			lock (m_oLock)
			{
				vOpen();
			}
		}

		/// <summary>
		/// Commits what is pending and closes the connection. The engine's finalizer calls it too,
		/// when the connection may already be finalized: a failure is logged, not thrown.
		/// </summary>
		public void DisconnectDB()
		{
			lock (m_oLock)
			{
				try
				{
					vCommit();
					if (m_oConnection != null)
					{
						m_oConnection.Close();
						m_oConnection.Dispose();
					}
				}
				catch (Exception ex)
				{
					CoreStaticMembers.ologger.LogException("Failed closing hybrid DB: " + m_sDBPath, ex);
				}
				m_oTransaction = null;
				m_oConnection = null;
			}
		}

		/// <summary>
		/// Opens the transaction the inserts and deletes are written in, when none is open.
		/// </summary>
		public void CheckInitWriters()
		{
			lock (m_oLock)
			{
				vOpen();
				if (m_oTransaction == null)
				{
					m_oTransaction = m_oConnection.BeginTransaction();
				}
			}
		}

		/// <summary>
		/// Commits the open transaction; bReopen opens a new one for the writes that follow.
		/// </summary>
		public void ForceCommitTransactions(bool bReopen)
		{
			lock (m_oLock)
			{
				vCommit();
				if (bReopen && m_oConnection != null)
				{
					m_oTransaction = m_oConnection.BeginTransaction();
				}
			}
		}

		private void vOpen()
		{
			if (m_oConnection == null)
			{
				m_oConnection = new SqliteConnection("Data Source=" + m_sDBPath + ";Version=3;");
				m_oConnection.Open();
			}
		}

		private void vCommit()
		{
			if (m_oTransaction != null)
			{
				m_oTransaction.Commit();
				m_oTransaction.Dispose();
				m_oTransaction = null;
			}
		}

		#endregion

		#region Records

		/// <summary>
		/// A repository copy has one record: a copy made again replaces the record of the same copy,
		/// the path with the same GetHybridPath suffixes (".zxd" for bit 64 without bit 1024, ".zip"
		/// for bit 2), so a block-level base and its delta keep a record each.
		/// </summary>
		public void InsertFile(ulong hash, string path, ulong fileSize, int flags)
		{
			lock (m_oLock)
			{
				vOpen();
				using (SqliteCommand cmd = new SqliteCommand("DELETE FROM Files WHERE PathHash = @hash AND ((Flags & 1088) = 64) = ((@flags & 1088) = 64) AND (Flags & 2) = (@flags & 2); INSERT INTO Files (PathHash, Path, FileSize, Flags, TimeAdded) VALUES (@hash, @path, @size, @flags, @time)", m_oConnection, m_oTransaction))
				{
					// SQLite integers are signed 64-bit: the unsigned values keep their bits.
					cmd.Parameters.AddWithValue("@hash", unchecked((long)hash));
					cmd.Parameters.AddWithValue("@path", path);
					cmd.Parameters.AddWithValue("@size", (long)fileSize);
					cmd.Parameters.AddWithValue("@flags", flags);
					cmd.Parameters.AddWithValue("@time", DateTime.Now.Ticks);
					cmd.ExecuteNonQuery();
				}
			}
		}

		public void DeleteFile(long fileId)
		{
			lock (m_oLock)
			{
				vOpen();
				using (SqliteCommand cmd = new SqliteCommand("DELETE FROM Files WHERE FileID = @id", m_oConnection, m_oTransaction))
				{
					cmd.Parameters.AddWithValue("@id", fileId);
					cmd.ExecuteNonQuery();
				}
			}
		}

		public void GetTotalSize(out ulong size)
		{
			lock (m_oLock)
			{
				vOpen();
				using (SqliteCommand cmd = new SqliteCommand("SELECT IFNULL(SUM(FileSize), 0) FROM Files", m_oConnection, m_oTransaction))
				{
					size = (ulong)Convert.ToInt64(cmd.ExecuteScalar());
				}
			}
		}

		/// <summary>
		/// Every record, keyed by the time it was added (oldest first), and the sum of their sizes.
		/// </summary>
		public bool ReadFileInfo(out SortedDictionary<DateTime, HybridDBManager.HybridFileInfo> files, out ulong totalSize)
		{
			files = new SortedDictionary<DateTime, HybridFileInfo>();
			totalSize = 0;
			try
			{
				lock (m_oLock)
				{
					vOpen();
					using (SqliteCommand cmd = new SqliteCommand("SELECT FileID, Path, FileSize, Flags, TimeAdded FROM Files ORDER BY TimeAdded", m_oConnection, m_oTransaction))
					using (SqliteDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							HybridFileInfo info = new HybridFileInfo();
							info.FileID = reader.GetInt64(0);
							info.Path = reader.GetString(1);
							info.FileSize = (ulong)reader.GetInt64(2);
							info.Flags = reader.GetInt32(3);
							DateTime dtiAdded = new DateTime(reader.GetInt64(4));
							// Records added in the same tick keep their order one tick apart.
							while (files.ContainsKey(dtiAdded))
							{
								dtiAdded = dtiAdded.AddTicks(1);
							}
							files.Add(dtiAdded, info);
							totalSize += info.FileSize;
						}
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogException("Failed reading hybrid DB records: " + m_sDBPath, ex);
				return false;
			}
		}

		#endregion

		public class HybridFileInfo
		{
			public long FileID;
			public ulong FileSize;
			public int Flags;
			public string Path;
		}
	}
}

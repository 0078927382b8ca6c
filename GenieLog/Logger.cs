/*
 * Appends timestamped lines to one file. Each public method picks a bracketed kind (INFO, ERROR,
 * EXCEPTION, the status, or status/type) and hands it to vWriteLine, which appends under the
 * instance lock.
 */
using System;
using System.IO;

namespace GenieLog
{
	/// <summary>
	/// Writes one line per call to the log file it was created with.
	/// </summary>
	public class Logger
	{
		#region Members

		private readonly object m_oLock = new object();
		public string sLogFilePath;

		#endregion

		public Logger(string sFilePath)
		{
			sLogFilePath = sFilePath;
			// Creates the log's folder up front so the first append does not fail on a missing
			// directory.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sFilePath)));
		}

		public void LogError(string sMessage)
		{
			vWriteLine("ERROR", sMessage);
		}

		public void LogException(string sMessage, Exception ex)
		{
			vWriteLine("EXCEPTION", sMessage + " : " + ex);
		}

		public void LogException(string sMessage)
		{
			vWriteLine("EXCEPTION", sMessage);
		}

		public void LogToFile(string sMessage)
		{
			vWriteLine("INFO", sMessage);
		}

		public void LogToFile(string sMessage, LogActionStatus status, LogActionType type)
		{
			vWriteLine(status + "/" + type, sMessage);
		}

		public void LogToFile(string sMessage, LogActionStatus status)
		{
			vWriteLine(status.ToString(), sMessage);
		}

		private void vWriteLine(string sKind, string sMessage)
		{
			lock (m_oLock)
			{
				// The lock orders appends from this instance only; each call opens, writes and
				// closes the file, so the line is written out when it returns.
				File.AppendAllText(sLogFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + sKind + "] " + sMessage + Environment.NewLine);
			}
		}
	}
}

/*
 * A plain holder of log options, set field by field with no checks.
 */
namespace GenieLog
{
	public class LogSettings
	{
		public LogSettings()
		{
		}
		public bool bForceFlush;
		public bool bIsServerLog;
		public string FilePath;
		public bool LoggingEnabled;
		public LogActionType MinLogLevel;
		public bool MultiInstance;
	}
}

/*
 * Process-wide handlers reached through static fields. The fields start null, so they must be set
 * before code such as BackupList's logging uses them.
 */
using GenieLog;
using Dalvonia.Versioning;

namespace Dalvonia.CommonTypes
{
	public static class CoreStaticMembers
	{
		public static CSHandler oCSHandler;
		public static IconOverlayHandler oIconOverlayhandler;
		public static Logger ologger;
		public static Settings oSettings;
		public static ShellNotifyHandler oShellNotifyHandler;
		public static VersioningManager oVersioningManager;
	}
}

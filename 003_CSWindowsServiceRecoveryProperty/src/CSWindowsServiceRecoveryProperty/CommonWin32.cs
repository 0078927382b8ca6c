using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace CSWindowsServiceRecoveryProperty
{
	public static class CommonWin32
	{
		public static bool CloseHandle(IntPtr handle)
		{
			throw new NotImplementedException("Build, CI, start and the foundation types");
		}
		public static int RegOpenCurrentUser(int samDesired, ref IntPtr phkResult)
		{
			throw new NotImplementedException("Build, CI, start and the foundation types");
		}
		public static int RegOpenKeyEx(IntPtr hKey, string subKey, int ulOptions, int samDesired, out int phkResult)
		{
			throw new NotImplementedException("Build, CI, start and the foundation types");
		}

		public struct LUID
		{
		}

		public struct PROFILEINFO
		{
			public IntPtr hProfile;
		}
	}
}

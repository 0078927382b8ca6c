/*
 * P/Invoke declarations for advapi32 registry calls (open the current user's hive, open a subkey,
 * close a key), plus the LUID and PROFILEINFO structures laid out field by field for native calls.
 */
using System;
using System.Runtime.InteropServices;

namespace CSWindowsServiceRecoveryProperty
{
	/// <summary>
	/// Win32 declarations of the service helpers (advapi32, userenv). Windows only.
	/// </summary>
	public static class CommonWin32
	{
		[DllImport("advapi32.dll")]
		public static extern int RegCloseKey(IntPtr hKey);

		[DllImport("advapi32.dll")]
		public static extern int RegOpenCurrentUser(int samDesired, ref IntPtr phkResult);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegOpenKeyExW")]
		public static extern int RegOpenKeyEx(IntPtr hKey, string subKey, int ulOptions, int samDesired, out int phkResult);

		/// <summary>
		/// Sequential layout keeps the two halves in declaration order, low part first, as the
		/// native 64-bit LUID expects.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct LUID
		{
			public uint LowPart;
			public int HighPart;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PROFILEINFO
		{
			public int dwSize;
			public int dwFlags;
			public string lpUserName;
			public string lpProfilePath;
			public string lpDefaultPath;
			public string lpServerName;
			public string lpPolicyPath;
			public IntPtr hProfile;
		}
	}
}

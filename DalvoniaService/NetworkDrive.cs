using System.Runtime.InteropServices;

namespace DalvoniaService
{
	/// <summary>
	/// Maps a network share to a drive letter (mpr.dll). Windows only.
	/// </summary>
	public class NetworkDrive
	{
		#region Win32

		private const int RESOURCETYPE_DISK = 1;
		private const int CONNECT_UPDATE_PROFILE = 1;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct NETRESOURCE
		{
			public int dwScope;
			public int dwType;
			public int dwDisplayType;
			public int dwUsage;
			public string lpLocalName;
			public string lpRemoteName;
			public string lpComment;
			public string lpProvider;
		}

		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		private static extern int WNetAddConnection2(ref NETRESOURCE netResource, string sPassword, string sUser, int nFlags);

		#endregion

		/// <summary>
		/// Returns the WNetAddConnection2 result (0 on success). Empty user and password use the
		/// current credentials.
		/// </summary>
		public int MapNetworkDrive(string sRemotePath, string sLocalDrive, string sUser, string sPassword)
		{
			NETRESOURCE oResource = new NETRESOURCE();
			oResource.dwType = RESOURCETYPE_DISK;
			oResource.lpLocalName = sLocalDrive;
			oResource.lpRemoteName = sRemotePath;
			return WNetAddConnection2(ref oResource, string.IsNullOrEmpty(sPassword) ? null : sPassword, string.IsNullOrEmpty(sUser) ? null : sUser, CONNECT_UPDATE_PROFILE);
		}
	}
}

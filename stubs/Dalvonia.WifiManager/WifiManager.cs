// Stand-in for the Windows WLAN API: the connected SSID is read with the host's `iwgetid -r`
// (none when the program is missing or no wireless link is up).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Dalvonia.CommonTypes;

namespace Dalvonia.WifiManager
{
	/// <summary>
	/// SSIDs Settings.xml allows (Network:AllowedSSIDs, separated by ';'; empty allows all).
	/// </summary>
	public class WifiManager
	{
		private readonly List<string> lstAllowedSSIDs = new List<string>();

		public WifiManager()
		{
			string sAllowed = Settings.GetInstance().GetValue("Network:AllowedSSIDs", Settings.SettingsType.CONFIGURATION);
			if (!string.IsNullOrEmpty(sAllowed))
				lstAllowedSSIDs.AddRange(sAllowed.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
		}

		/// <summary>
		/// Allowed when no SSID is restricted; refused when one is and no allowed SSID is connected.
		/// </summary>
		public bool IsSSIDAllowed()
		{
			if (lstAllowedSSIDs.Count == 0)
				return true;
			string sSSID = sGetConnectedSSID();
			CoreStaticMembers.ologger.LogToFile("WifiManager ... connected SSID: " + (sSSID ?? "none"));
			return !string.IsNullOrEmpty(sSSID) && lstAllowedSSIDs.Contains(sSSID);
		}

		private static string sGetConnectedSSID()
		{
			try
			{
				ProcessStartInfo oInfo = new ProcessStartInfo("iwgetid", "-r");
				oInfo.UseShellExecute = false;
				oInfo.RedirectStandardOutput = true;
				using (Process oProcess = Process.Start(oInfo))
				{
					string sOutput = oProcess.StandardOutput.ReadToEnd().Trim();
					oProcess.WaitForExit();
					return oProcess.ExitCode == 0 ? sOutput : null;
				}
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Dalvonia;
using Dalvonia.CommonTypes;

namespace DalvoniaSharedLib
{
	/// <summary>
	/// The connection types Settings.xml allows (Network:AllowedConnectionTypes, names of
	/// NetworkInterfaceType separated by ';'; empty allows all) against the machine's up interfaces.
	/// </summary>
	public class ConnectionsType
	{
		private readonly List<NetworkInterfaceType> lstAllowedTypes = new List<NetworkInterfaceType>();

		public ConnectionsType()
		{
			string sAllowed = Settings.GetInstance().GetValue("Network:AllowedConnectionTypes", Settings.SettingsType.CONFIGURATION);
			if (string.IsNullOrEmpty(sAllowed))
				return;
			foreach (string sType in sAllowed.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				try
				{
					lstAllowedTypes.Add((NetworkInterfaceType)Enum.Parse(typeof(NetworkInterfaceType), sType.Trim(), true));
				}
				catch (ArgumentException)
				{
					CoreStaticMembers.ologger.LogError("ConnectionsType ... unknown connection type: " + sType);
				}
			}
		}

		/// <summary>
		/// True when no type is restricted, when an up interface (loopback aside) is of an allowed
		/// type, or when no interface is up (no connection is in use).
		/// </summary>
		public bool bIsConnectionTypeAllowed()
		{
			if (lstAllowedTypes.Count == 0)
				return true;
			bool bAnyUp = false;
			foreach (NetworkInterface oInterface in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (oInterface.OperationalStatus != OperationalStatus.Up || oInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					continue;
				bAnyUp = true;
				if (lstAllowedTypes.Contains(oInterface.NetworkInterfaceType))
					return true;
			}
			return !bAnyUp;
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaService
{
	public class NetworkDrive
	{
		public NetworkDrive()
		{
		}
		public int MapNetworkDrive(string sRemotePath, string sLocalDrive, string sUser, string sPassword)
		{
			throw new NotImplementedException("Build, CI, start and the foundation types");
		}
	}
}

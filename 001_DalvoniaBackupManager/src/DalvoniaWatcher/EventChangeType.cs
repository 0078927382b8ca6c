using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace DalvoniaWatcher
{
	public enum EventChangeType
	{
		NewCreation,
		Renamed,
		Updated
	}
}

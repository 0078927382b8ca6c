using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Timeline.Online
{
	public enum OnlineFileStatus
	{
		Pending
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace GenieLog
{
	public enum LogActionStatus
	{
		ActionStart,
		FAILURE,
		Information,
		LAS_SUCCESS,
		Normal,
		s_Completed,
		Sluggish,
		Success
	}
}

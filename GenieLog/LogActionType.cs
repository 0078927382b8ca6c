/*
 * Action types for log calls; Logger writes each after its status, as status/type.
 */
using System;

namespace GenieLog
{
	public enum LogActionType
	{
		Active,
		Debug,
		Error,
		ERROR,
		Exception,
		FileAdd,
		FileAndFolderOPeration,
		HttpRequest,
		INFO,
		LAT_CODE_ERROR,
		LAT_CODE_FATAL,
		LAT_CODE_INFO,
		Message,
		Passive,
		s_NoAction,
		UnhandledException
	}
}

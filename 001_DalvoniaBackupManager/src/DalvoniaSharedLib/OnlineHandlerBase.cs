using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;
using Timeline.Online;

namespace DalvoniaSharedLib
{
	public class OnlineHandlerBase
	{
		public delegate void OnlineHandlerWebDeletedFilesComplete(List<string> lstWebDeletedFiles);

		public event OnlineHandlerBase.DeDuplicationCheckFailedDelegate DeDuplicationFailedEvent;
		public event OnlineHandlerBase.OnlineHandleDeleteFilesCompleteDelegate OnlineHandleDeleteFilesCompleteEvent;
		public event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
		public event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
		public event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;
		public event OnlineHandlerBase.OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;
		public event OnlineHandlerBase.OnlineHandlerWebDeletedFilesComplete OnlineHandlerWebDeletedFilesCompleteEvent;
		public event OnlineHandlerBase.ReportSpeedDelegate ReportSpeedEvent;
		public event OnlineHandlerBase.UploadFilesCompleteDelegate UploadFilesCompleteEvent;
		public void AbortSpeed()
		{
			throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
		}
		public void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
		{
			throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
		}

		public delegate void DeDuplicationCheckFailedDelegate(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer, bool bIsRecovery);

		public delegate void OnlineHandleDeleteFilesCompleteDelegate(Dictionary<string, bool> filesStates);

		public delegate void OnlineHandlerActionComplete(string sXMLResponse);

		public delegate void OnlineHandlerActionProgress(BackupProgressInfo p0);

		public delegate void OnlineHandlerError(DalvoniaErrorCodes p0, string p1);

		public delegate void OnlineHandlerUserFlagsUpdated(int nFlags);

		public delegate void ReportSpeedDelegate(double dSpeedinBytes);

		public delegate void UploadFilesCompleteDelegate(UploadedFileInfo[] p0, DalvoniaErrorCodes[] p1);
	}
}

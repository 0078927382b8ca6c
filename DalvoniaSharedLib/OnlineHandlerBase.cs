using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using BririRo;
using Dalvonia.CommonTypes;
using GenieLog;

namespace DalvoniaSharedLib
{
	/// <summary>
	/// The engine's side of one kind of OM request. vSendOnlineHandlerRequest writes the action
	/// document to the job folder, hands it to a new DalvoniaOnlineManager in this process and
	/// re-raises the OM's events as its own until the OM is done.
	/// </summary>
	public class OnlineHandlerBase
	{
		#region Members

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

		// The action element of the request: its name is the action, its attributes and Item
		// children what the subclass sends.
		protected string sActionName;
		protected Dictionary<string, string> DicActionAttributes = new Dictionary<string, string>();
		protected List<Dictionary<string, string>> lstActionItems = new List<Dictionary<string, string>>();
		private bool bSpeedAborted;
		private DalvoniaOnlineManager oOnlineManager;
		private volatile bool bAborted;

		#endregion

		/// <summary>
		/// Stops passing the OM's speed reports on.
		/// </summary>
		public void AbortSpeed()
		{
			bSpeedAborted = true;
		}

		/// <summary>
		/// Ends the request through the OM (vAbortAction), also before the OM has started it or
		/// while it is paused.
		/// </summary>
		public void vAbort()
		{
			bAborted = true;
			DalvoniaOnlineManager oManager = oOnlineManager;
			if (oManager != null)
			{
				oManager.vAbortAction();
			}
		}

		/// <summary>
		/// Sends the request and returns when the OM has carried it out (for an Upload of the
		/// cache: when it is aborted).
		/// </summary>
		public void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
		{
			string sGUID = Guid.NewGuid().ToString();
			XmlDocument docAction = new XmlDocument();
			XmlElement xeRoot = docAction.CreateElement("OnlineApi");
			docAction.AppendChild(xeRoot);
			xeRoot.AppendChild(docAction.CreateElement("GUID")).InnerText = sGUID;
			XmlElement xeAction = (XmlElement)xeRoot.AppendChild(docAction.CreateElement("Action"));
			XmlElement xeGlobal = (XmlElement)xeAction.AppendChild(docAction.CreateElement("Global"));
			xeGlobal.AppendChild(docAction.CreateElement("LogEnabled")).InnerText = "True";
			xeGlobal.AppendChild(docAction.CreateElement("LogLevel")).InnerText = ((int)LogActionType.Message).ToString();
			XmlElement xeRequest = (XmlElement)xeAction.AppendChild(docAction.CreateElement(sActionName));
			foreach (KeyValuePair<string, string> kvAttribute in DicActionAttributes)
			{
				xeRequest.SetAttribute(kvAttribute.Key, kvAttribute.Value);
			}
			foreach (Dictionary<string, string> DicItem in lstActionItems)
			{
				XmlElement xeItem = (XmlElement)xeRequest.AppendChild(docAction.CreateElement("Item"));
				foreach (KeyValuePair<string, string> kvAttribute in DicItem)
				{
					xeItem.SetAttribute(kvAttribute.Key, kvAttribute.Value);
				}
			}

			string sActionXMLFilePath = Path.Combine(CoreStaticMembers.oSettings._DalvoniaPaths.JobFolder, "OnlineAction_" + sGUID + ".xml");
			Dalvonia.Settings.SaveXml(docAction, sActionXMLFilePath);
			CoreStaticMembers.ologger.LogToFile("Sending " + sActionName + " request to OM ::: " + sGUID, LogActionStatus.ActionStart, LogActionType.Message);
			try
			{
				oOnlineManager = new DalvoniaOnlineManager(sActionXMLFilePath);
				oOnlineManager.DeDuplicationFailedEvent += DeDuplicationFailedEvent;
				oOnlineManager.OnlineHandleDeleteFilesCompleteEvent += OnlineHandleDeleteFilesCompleteEvent;
				oOnlineManager.OnlineHandlerActionCompleteEvent += OnlineHandlerActionCompleteEvent;
				oOnlineManager.OnlineHandlerActionProgressEvent += OnlineHandlerActionProgressEvent;
				oOnlineManager.OnlineHandlerErrorEvent += OnlineHandlerErrorEvent;
				oOnlineManager.OnlineHandlerUserFlagsUpdatedEvent += OnlineHandlerUserFlagsUpdatedEvent;
				oOnlineManager.OnlineHandlerWebDeletedFilesCompleteEvent += OnlineHandlerWebDeletedFilesCompleteEvent;
				oOnlineManager.UploadFilesCompleteEvent += UploadFilesCompleteEvent;
				oOnlineManager.ReportSpeedEvent += new ReportSpeedDelegate(vOnlineManager_ReportSpeed);
				if (bAborted)
				{
					oOnlineManager.vAbortAction();
				}
				oOnlineManager.vProcessActions();
			}
			finally
			{
				File.Delete(sActionXMLFilePath);
			}
		}

		private void vOnlineManager_ReportSpeed(double dSpeedinBytes)
		{
			if (!bSpeedAborted && ReportSpeedEvent != null)
			{
				ReportSpeedEvent(dSpeedinBytes);
			}
		}

		public delegate void DeDuplicationCheckFailedDelegate(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer, bool bIsRecovery);

		public delegate void OnlineHandleDeleteFilesCompleteDelegate(Dictionary<string, bool> filesStates);

		public delegate void OnlineHandlerActionComplete(string sXMLResponse);

		public delegate void OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo);

		public delegate void OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage);

		public delegate void OnlineHandlerUserFlagsUpdated(int nFlags);

		public delegate void ReportSpeedDelegate(double dSpeedinBytes);

		public delegate void UploadFilesCompleteDelegate(UploadedFileInfo[] arrUploadedFiles, DalvoniaErrorCodes[] errorCodes);
	}
}

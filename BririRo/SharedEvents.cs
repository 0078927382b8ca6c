/*
 * Turns parsed replies into events for the engine's online handler. Each protected vRaise method
 * checks whether its event has subscribers and, if it has, calls it with the arguments unchanged.
 * With nobody subscribed a raise does nothing, so raising before anyone subscribes is harmless.
 * Because the raisers are protected, only this class or a class derived from it can fire the
 * events, while any code may subscribe to them.
 */
using System.Collections.Generic;
using DalvoniaSharedLib;

namespace BririRo
{
	/// <summary>
	/// The events the OM's replies become (vParseXMlToSpecifiedEvent raises them); the engine's
	/// OnlineHandlerBase subscribes its own events to them. They use the engine handler's
	/// delegate types.
	/// </summary>
	public class SharedEvents
	{
		#region Events

		public event OnlineHandlerBase.DeDuplicationCheckFailedDelegate DeDuplicationFailedEvent;
		public event OnlineHandlerBase.OnlineHandleDeleteFilesCompleteDelegate OnlineHandleDeleteFilesCompleteEvent;
		public event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
		public event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
		public event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;
		public event OnlineHandlerBase.OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;
		public event OnlineHandlerBase.OnlineHandlerWebDeletedFilesComplete OnlineHandlerWebDeletedFilesCompleteEvent;
		public event OnlineHandlerBase.ReportSpeedDelegate ReportSpeedEvent;
		public event OnlineHandlerBase.UploadFilesCompleteDelegate UploadFilesCompleteEvent;

		#endregion

		#region Raising

		/// <summary>
		/// Forwards the four arrays as given and always passes false as the delegate's fifth
		/// argument; callers of this method cannot set that value.
		/// </summary>
		protected void vRaiseDeDuplicationFailed(string[] sArrNames, DalvoniaErrorCodes[] errorCodes, string[] sArrGUIDz, string[] sArrIDz)
		{
			// An event with no subscribers is null, so invoking it without this check would throw
			// NullReferenceException; every raiser below guards the same way.
			if (DeDuplicationFailedEvent != null)
				DeDuplicationFailedEvent(sArrNames, errorCodes, sArrGUIDz, sArrIDz, false);
		}

		/// <summary>
		/// The dictionary is a reference type, so subscribers get the caller's own instance rather
		/// than a copy.
		/// </summary>
		protected void vRaiseDeleteFilesComplete(Dictionary<string, bool> dicStates)
		{
			if (OnlineHandleDeleteFilesCompleteEvent != null)
				OnlineHandleDeleteFilesCompleteEvent(dicStates);
		}

		protected void vRaiseActionComplete(string sXMLResponse)
		{
			if (OnlineHandlerActionCompleteEvent != null)
				OnlineHandlerActionCompleteEvent(sXMLResponse);
		}

		protected void vRaiseProgress(BackupProgressInfo oProgressInfo)
		{
			if (OnlineHandlerActionProgressEvent != null)
				OnlineHandlerActionProgressEvent(oProgressInfo);
		}

		protected void vRaiseError(DalvoniaErrorCodes errorCode, string sMessage)
		{
			if (OnlineHandlerErrorEvent != null)
				OnlineHandlerErrorEvent(errorCode, sMessage);
		}

		protected void vRaiseUserFlagsUpdated(int nFlags)
		{
			if (OnlineHandlerUserFlagsUpdatedEvent != null)
				OnlineHandlerUserFlagsUpdatedEvent(nFlags);
		}

		protected void vRaiseWebDeletedFiles(List<string> lstFiles)
		{
			if (OnlineHandlerWebDeletedFilesCompleteEvent != null)
				OnlineHandlerWebDeletedFilesCompleteEvent(lstFiles);
		}

		protected void vRaiseSpeed(double dSpeedinBytes)
		{
			if (ReportSpeedEvent != null)
				ReportSpeedEvent(dSpeedinBytes);
		}

		protected void vRaiseUploadFilesComplete(UploadedFileInfo[] arrFiles, DalvoniaErrorCodes[] errorCodes)
		{
			if (UploadFilesCompleteEvent != null)
				UploadFilesCompleteEvent(arrFiles, errorCodes);
		}

		#endregion
	}
}

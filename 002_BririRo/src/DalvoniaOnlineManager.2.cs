using GenieLog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using System.Xml;
using Timeline.Online;

namespace BririRo
{
    public partial class DalvoniaOnlineManager
    {
        #region Members

        Dictionary<string, OnlineFile> lstActionFiles = new Dictionary<string, OnlineFile>();
        List<OnlineFile> lstFilesToBeUploaded = new List<OnlineFile>();
        List<OnlineFile> lstFilesToBeCheckedForDeDuplication = new List<OnlineFile>();
        List<string> lstUploadTempDirPaths = new List<string>();
        int nOriginalUploadedCount;
        object TDBzScanningLock = new object();
        object GSXMLzScanningLock = new object();
        object oSerialzerLock = new object();
        Logger ologger;
        Dalvonia.Settings oSettings;
        Dalvonia.Settings _Settings;
        LogSettings logSettings;
        string sUploadQueriesSeperator = ";";
        ManualResetEvent ResumeSignal = new ManualResetEvent(true);
        Dictionary<string, object> DicRemoteSyncRequests;
        bool bIsInternalException;
        string sLastInternalExceptionMessage;
        OnlineAction enumCurrentAction;
        bool bIsDeletecAction;
        bool bIsRemoteSyncAction;
        bool bIsDownloadFromLinkAction;
        bool bIsDeDupAction;
        bool bIsRemoveAction;
        bool bIsRenameAction;
        bool bOnlineErrorOccured;
        string sGUID;
        int nID;
        System.Timers.Timer oConnectionResumeTimer;
        System.Timers.Timer oInvalidSessionResumeTimer;
        Timeline.Online.OnlineHandlerBase onlineObject;

        #endregion

        XmlDocument xmlDocBuildResponse(string sResponseType, string sGUID, int nID)
        {
            throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
        }

        void vParseXMlToSpecifiedEvent(string sMessage)
        {
            throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
        }

        void vProcessPuaseAction()
        {
            throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
        }

        void oInvalidSessionResumeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            throw new NotImplementedException("Online manager, the engine's online handlers and the storage stand-in");
        }
    }
}

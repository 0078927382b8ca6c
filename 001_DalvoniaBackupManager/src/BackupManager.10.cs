using System;
using System.ComponentModel;
using DalvoniaSharedLib;

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        #region Worker

        private void OnBackupManager_DoWork(object sender, DoWorkEventArgs e)
        {
            throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
        }

        #endregion

        #region Control

        public void Stop(bool bAbort, bool bPauseOnly)
        {
            throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
        }

        public void Resume(bool bFromUser, bool bForce)
        {
            throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
        }

        private void vResumeOnlineHandlers(bool bForce)
        {
            throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
        }

        private void SendEvent_ErrorOccured(DalvoniaErrorCodes enumErrorCode, string sErrorMessage)
        {
            throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
        }

        #endregion

        #region VSS

        private VSSError EnableVSSForFile(string sFilePath)
        {
            throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
        }

        private void AbortVSS()
        {
            throw new NotImplementedException("Engine control, watcher, overlays, network rules and host stand-ins");
        }

        private void ReloadExtensionsList()
        {
            // Both lists are read from Settings.xml again on each run, so a changed list applies
            // from the next run.
            lock (extensionsLock)
            {
                aForcedVSSExtensions = oSettings.GetForcedVSSExts();
                aBLExtensions = oSettings.GetForcedBlockLevelExts();
            }
        }

        #endregion
    }
}

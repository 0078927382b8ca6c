/*
 * Starts background threads that send upload, remove, purge, rename and global dedup requests
 * through online handler objects, and reacts to the events those handlers raise. Each starter
 * returns early once bBackupManagerAborted is set and switches its thread to the invariant
 * culture. It then builds or reuses a handler, wires its events to methods here, and calls
 * vSendOnlineHandlerRequest with a new MachineInfo. The bShouldStartOMFor... flags are cleared
 * while a handler is being built or used and set back afterwards or on failure. Web-deleted file
 * lists from the upload or dedup handler have their server-relative paths made local and are
 * written as excluded items into QueueGUI.xml and Queue.xml. Each batch of dedup upload results is
 * removed from the backup list, recorded with the versioning manager and the files report, and
 * used to update overall progress.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Security.Permissions;
using Dalvonia.CommonTypes;
using DalvoniaSharedLib;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using Dalvonia.Versioning;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        /// <summary>
        /// To call the cancel speed request frm OM.
        /// </summary>
        private void AbortSpeedCalculation()
        {
            /// First: Abort from Recieve the Speed
            if (oUploadOnlineHandler != null)
                oUploadOnlineHandler.AbortSpeed();
        }

        /// <summary>
        /// Starts the thread for OnlineManager
        /// </summary>
        private void vStartOnlineManagerUploadThread()
        {
            // Returning here, and in the CES case below, leaves oUploadOnlineHandler and
            // oUploadThread as they were, so no new handler or thread exists afterwards.
            if (bBackupManagerAborted)
                return;
            //for CES no need to start the OM to handle upload
            if (oSettings._DalvoniaCESConfig.CESEnabled)
                return;
            // Cleared before the handler is built. Only the thread's general catch sets it back to
            // true, so after a failed start the flag reads true again, while a thread abort leaves
            // it false.
            bShouldStartOMForUpload = false;

            // Any earlier Upload handler in this field is replaced, and AbortSpeedCalculation acts
            // on whichever handler the field holds when it runs.
            oUploadOnlineHandler = new Upload();
            oUploadOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oUploadOnlineHandler_OnlineHandlerActionComplete);
            oUploadOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oUploadOnlineHandler_OnlineHandlerError);
            oUploadOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
            oUploadOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oUploadOnlineHandler_UploadFilesCompleteEvent);
            // Web-deleted lists from the upload side go to the same method the dedup handler uses,
            // so both feed the two queue files the same way.
            oUploadOnlineHandler.OnlineHandlerWebDeletedFilesCompleteEvent += OnlineHandler_WebDeletedFilesCompleteEvent;
            oUploadOnlineHandler.ReportSpeedEvent += new OnlineHandlerBase.ReportSpeedDelegate(oUploadOnlineHandler_ReportSpeedEvent);
            // User flag updates reuse the dedup handler's method, which only forwards the value to
            // BackupManagerBackupManagerUserFlagsUpdatedEvent when it has subscribers.
            oUploadOnlineHandler.OnlineHandlerUserFlagsUpdatedEvent += new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);

            // The request runs on its own thread so this method returns at once, and the thread
            // reference is kept in oUploadThread.
            oUploadThread = new Thread(() =>
            {
                try
                {
                    // An empty culture name gives the invariant culture, so number and date
                    // formatting on this thread does not follow the user's locale.
                    System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                    CoreStaticMembers.ologger.LogToFile("Enter vStartOnlineManagerUploadThread ", GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);

                    oUploadOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception ex)
                {
                    // Any exception other than a thread abort is logged, and the flag is restored
                    // so a later call can start the upload handler again.
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Upload instance ... Ex.Message " + ex.Message, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);
                    bShouldStartOMForUpload = true;
                }
            });
            oUploadThread.Start();
        }

        void oUploadOnlineHandler_ReportSpeedEvent(double dSpeedinBytes)
        {
            // Only the latest reported value, in bytes, is stored. Readers of
            // dCalculatedUploadSpeed see whatever the most recent report was, with no averaging.
            dCalculatedUploadSpeed = dSpeedinBytes;
        }

        /// <summary>
        /// Starts the thread for OnlineManager Remove
        /// </summary>
        /// <param name="lstRemovedFiles">The LST removed files.</param>
        public void vStartOnlineManagerRemoveThread(List<String> lstRemovedFiles)
        {
            if (bBackupManagerAborted)
                return;
            // Unlike the upload starter, the handler is built inside the thread and no flag tracks
            // it. Each call makes a new RemoveFile handler and overwrites oRemoveOnlineHandler.
            new Thread(() =>
            {
                try
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                    oRemoveOnlineHandler = new RemoveFile(lstRemovedFiles);
                    oRemoveOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oRemoveHandler_OnlineHandlerActionCompleteEvent);
                    oRemoveOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oRemoveHandler_OnlineHandlerErrorEvent);
                    oRemoveOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                }
                catch (Exception ex)
                {
                    // Failures to build or send are only logged, and nothing here retries the
                    // removal.
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Remove instance ... Ex.Message " + ex.Message, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);
                }
            }).Start();
        }

        /// <summary>
        /// The outcome of a removal is only logged, with the server's response XML written to the
        /// log as received.
        /// </summary>
        void oRemoveHandler_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerActionCompleteEvent --- Sucess Remove From Server  " + sXMLResponse, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);
        }
        void oRemoveHandler_OnlineHandlerErrorEvent(DalvoniaSharedLib.DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Remove ErrorCode : " + enumErrorCode + "Error Message : " + sXMLResponse, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);

        }
        public void OnlineHandler_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            CoreStaticMembers.ologger.LogToFile("OnlineHandler_WebDeletedFilesCompleteEvent .... BEGIN REMOVE FILES ", GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);
            // Order: GUI queue, then Queue.xml, then WebDeletedfilesRecievedEvent. The bool
            // results are not checked, so a failed write does not stop the later steps. Both the
            // upload and the DeDup handlers raise this event.
            bAddtoQueGUIXML(lstWebDeletedFiles);
            AddToQueueXML(lstWebDeletedFiles);
            WebDeletedfilesRecievedEvent(lstWebDeletedFiles);
            CoreStaticMembers.ologger.LogToFile("OnlineHandler_WebDeletedFilesCompleteEvent .... END REMOVE FILES ", GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);

        }
        /// <summary>
        /// Builds a new document holding only the given paths and saves it as Queue.xml. Unlike
        /// bAddtoQueGUIXML, it does not load the existing file first.
        /// </summary>
        private bool AddToQueueXML(List<string> lstPaths)
        {

            string sFile = Path.Combine(oSettings._DalvoniaPaths.JobFolder,"Queue.xml");
            XmlDocument objDom = new XmlDocument();
            XmlElement objData;
            string filepathoveriden;
            try
            {
                objData = objDom.CreateElement("Data");
                foreach (string path in lstPaths)
                {
                    // An invalid path comes back as an empty string and still yields an Item, with
                    // type "0" and an empty path attribute.
                    filepathoveriden = sConvertFilePathFromRelative(path);
                    XmlElement objItem;
                    try
                    {
                        objItem = objDom.CreateElement("Item");
                        XmlAttribute objAttribute;

                        objAttribute = objDom.CreateAttribute("type");
                        // A trailing backslash marks a folder. "C:\Data\" gives type 1 and path
                        // "C:\Data", while "C:\Data\a.txt" gives type 0 and is stored unchanged.
                        objAttribute.InnerText = filepathoveriden.EndsWith("\\") ? "1" : "0";
                        objItem.Attributes.Append(objAttribute);

                        objAttribute = objDom.CreateAttribute("path");
                        objAttribute.InnerText = filepathoveriden.TrimEnd('\\');
                        objItem.Attributes.Append(objAttribute);

                        // Exclude Attribute
                        objAttribute = objDom.CreateAttribute("exclude");
                        // Every item written by this method is flagged exclude="1".
                        objAttribute.InnerText = "1";
                        objItem.Attributes.Append(objAttribute);
                        // A failure on one path is logged and only that path is skipped, so the
                        // remaining paths are still added.
                        objData.AppendChild(objItem);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + filepathoveriden + "   Ex.Message ::: " + ex.Message, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);
                    }
                }
                // The Data element becomes the document root only after all items have been added
                // to it.
                objDom.AppendChild(objData);
                // Returns true once SaveXml returns without throwing. An exception from it goes to
                // the outer catch, and the method returns false.
                Settings.SaveXml(objDom, sFile);
                return true;
            }
            catch (Exception err)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + err.Message, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);
                return false;
            }
        }
        /// <summary>
        /// Merges the paths into QueueGUI.xml. If the file exists, it is loaded and each path
        /// either marks its matching Item exclude="1" or is appended as a new excluded Item.
        /// Otherwise a new document is built as in AddToQueueXML.
        /// </summary>
        private bool bAddtoQueGUIXML(List<string> lstPaths)
        {
            string sFile = Path.Combine(oSettings._DalvoniaPaths.JobFolder,"QueueGUI.xml");
            XmlDocument objQueue = new XmlDocument();
            string filepathoveriden;
            if (System.IO.File.Exists(sFile))
            {
                try
                {
                    // A load failure, such as malformed XML, goes to the outer catch, so the
                    // method returns false and none of the paths are written.
                    objQueue.Load(sFile);
                    foreach (string path in lstPaths)
                    {

                        filepathoveriden = sConvertFilePathFromRelative(path);
                        try
                        {
                            // The match uses the path with trailing backslashes trimmed, the same
                            // form stored in the path attribute, so "C:\Data\" finds an Item
                            // stored as "C:\Data". If several Items share a path, only the first
                            // in document order is changed.
                            if (objQueue.SelectSingleNode("Data/Item[@path=" + Settings.XPathLiteral(filepathoveriden.TrimEnd('\\')) + "]") != null)
                            {
                                XmlNode item = objQueue.SelectSingleNode("Data/Item[@path=" + Settings.XPathLiteral(filepathoveriden.TrimEnd('\\')) + "]");
                                // Appending an attribute whose name is already on the element
                                // replaces the old one, so an existing exclude="0" becomes "1"
                                // rather than being duplicated.
                                XmlAttribute objAttribute = objQueue.CreateAttribute("exclude");
                                objAttribute.InnerText = "1";
                                item.Attributes.Append(objAttribute);
                            }
                            else
                            {
                                // If the loaded file has no Data element, objData is null and
                                // AppendChild throws. The per-path catch then logs the error and
                                // moves on to the next path.
                                XmlNode objData = objQueue.SelectSingleNode("Data");
                                XmlElement objItem = objQueue.CreateElement("Item");
                                XmlAttribute objAttribute;
                                objAttribute = objQueue.CreateAttribute("type");
                                objAttribute.InnerText = filepathoveriden.EndsWith("\\") ? "1" : "0";
                                objItem.Attributes.Append(objAttribute);
                                objAttribute = objQueue.CreateAttribute("path");
                                objAttribute.InnerText = filepathoveriden.TrimEnd('\\');
                                objItem.Attributes.Append(objAttribute);
                                objAttribute = objQueue.CreateAttribute("exclude");
                                objAttribute.InnerText = "1";
                                objItem.Attributes.Append(objAttribute);
                                objData.AppendChild(objItem);
                            }
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + filepathoveriden + "   Ex.Message ::: " + ex.Message, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);
                        }
                    }
                    // Saved once after all paths are processed, so a single failed path does not
                    // prevent the save.
                    Settings.SaveXml(objQueue, sFile);
                    return true;
                }
                catch (Exception err)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + err.Message, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);
                    return false;
                }
            }
            else
            {
                try
                {
                    // Create Element
                    XmlElement objData = objQueue.CreateElement("Data");
                    // With no existing file, every path is appended as a new Item without a
                    // duplicate check, so a path listed twice yields two Items.
                    foreach (string path in lstPaths)
                    {
                        filepathoveriden = sConvertFilePathFromRelative(path);
                        try
                        {
                            XmlElement objItem = objQueue.CreateElement("Item");
                            XmlAttribute objAttribute;
                            objAttribute = objQueue.CreateAttribute("type");
                            objAttribute.InnerText = filepathoveriden.EndsWith("\\") ? "1" : "0";
                            objItem.Attributes.Append(objAttribute);
                            objAttribute = objQueue.CreateAttribute("path");
                            objAttribute.InnerText = filepathoveriden.TrimEnd('\\');
                            objItem.Attributes.Append(objAttribute);
                            objAttribute = objQueue.CreateAttribute("exclude");
                            objAttribute.InnerText = "1";
                            objItem.Attributes.Append(objAttribute);
                            objData.AppendChild(objItem);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + filepathoveriden + "   Ex.Message ::: " + ex.Message, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);
                        }
                    }
                    objQueue.AppendChild(objData);
                    // Save Xml File
                    Settings.SaveXml(objQueue, sFile);
                    return true;
                }
                catch (Exception err)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + err.Message, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);
                    return false;
                }
            }
        }

        /// <summary>
        /// Walks the tree under sDirectory depth-first and, for each subfolder found, clears its
        /// overlay status and removes it from the shell notify handler. sDirectory itself is never
        /// cleared, only its descendants.
        /// </summary>
        private void UpdateRemovedDirectoriesOverlay(string sDirectory)
        {
            try
            {
                // 20 is only the stack's starting capacity, and it grows as folders are pushed.
                Stack<string> dirs = new Stack<string>(20);
                dirs.Push(sDirectory);
                // Holds the full names of folders already cleared, including resolved junction
                // targets, so a target reached by two routes is handled once.
                HashSet<string> setVisited = new HashSet<string>();

                while (dirs.Count > 0)
                {
                    string currentDir = dirs.Pop();
                    string[] subDirs;
                    try
                    {
                        // Access denied, or a folder that vanished, skips only that folder, and
                        // the walk carries on with the rest of the stack.
                        subDirs = Directory.GetDirectories(currentDir);
                    }
                    //Thrown if we do not have discovery permission on the directory.
                    catch (UnauthorizedAccessException)
                    {
                        continue;
                    }
                    // Thrown if another process has deleted the directory after we retrieved its name.
                    catch (System.IO.DirectoryNotFoundException)
                    {
                        continue;
                    }

                    foreach (string str in subDirs)
                    {
                        try
                        {
                            DirectoryInfo dirInfo = new DirectoryInfo(str);
                            // For a reparse point, the resolved target is used for the visited
                            // check and the overlay calls. The original path in str is what gets
                            // pushed for further walking.
                            if ((dirInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                            {
                                try
                                {
                                    // An inaccessible reparse point is skipped completely: it is
                                    // neither cleared nor pushed, so nothing beneath it is
                                    // visited.
                                    if (JunctionPoint.IsReparsePointAccessible(str))
                                    {
                                        string sJuctionPoint = JunctionPoint.GetTarget(str, true);
                                        // If GetTarget returns null or empty, dirInfo stays on the
                                        // link itself.
                                        if (!string.IsNullOrEmpty(sJuctionPoint))
                                            dirInfo = new DirectoryInfo(sJuctionPoint);
                                    }
                                    else
                                        continue; // if it is Virtual Path then Continue 
                                }
                                catch (Exception ex)
                                {
                                    // If resolving the link throws, the error is logged and
                                    // processing continues with the link path itself, which is
                                    // then cleared and walked.
                                    CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + dirInfo.FullName, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);
                                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);
                                }
                            }
                            // A folder already reached (a junction back to an ancestor) is not walked again.
                            if (!setVisited.Add(dirInfo.FullName))
                                continue;
                            // Both calls are skipped when oIconOverlayhandler is null, but the
                            // folder is still pushed, so its children are still visited.
                            if (CoreStaticMembers.oIconOverlayhandler != null)
                            {
                                CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(dirInfo.FullName);
                                CoreStaticMembers.oShellNotifyHandler.vRemoveItem(dirInfo.FullName, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error on one subfolder is logged, and the folder is still pushed
                            // onto the stack below.
                            CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + str, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);
                        }
                        dirs.Push(str);

                    }
                }
            }
            catch (Exception ex)
            {
                // Only errors outside the per-folder handling reach here, and they end the whole
                // walk.
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sDirectory, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);
            }

        }
        /// <summary>
        /// Turns a server-relative path back into a local one. Leading separators are stripped,
        /// then the first remaining separator decides the form: "/C/Users/a.txt" becomes
        /// "C\Users\a.txt", and because that separator sits at index 1 a colon is inserted, giving
        /// "C:\Users\a.txt". "/srv/share/f" has its first separator at index 3 and becomes
        /// "\\srv\share\f", or stays the local "/srv/share/f" where the system separator is "/".
        /// A trailing separator is kept, and callers use it to mark folders.
        /// </summary>
        private string sConvertFilePathFromRelative(string sFilePath)
        {
            // A null input throws on Replace. An empty one finds no separator and returns an empty
            // string through the nFirst == -1 branch.
            string path = sFilePath;
            // Forward slashes are normalized first, so the scans below only need to look for the
            // system separator.
            path = path.Replace('/', Path.DirectorySeparatorChar);
            int nFirst = -1;
            do
            {
                // The loop strips leading separators one at a time. "//C/x" loses both and then
                // finds its first separator at index 1.
                nFirst = path.IndexOf(Path.DirectorySeparatorChar);
                if (nFirst == 0)
                {
                    path = path.Remove(0, 1);
                    // A path made only of separators ends up empty here and is rejected.
                    if (string.IsNullOrEmpty(path))
                    {
                        CoreStaticMembers.ologger.LogToFile("File path specified is invalid" + sFilePath, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_FATAL);
                        return string.Empty;
                    }
                }
            } while (nFirst == 0);

            // No separator left after stripping means there is no drive or host segment. For
            // example, "/file.txt" becomes "file.txt" and is rejected with an empty result.
            if (nFirst == -1)
            {
                CoreStaticMembers.ologger.LogToFile("Invalid path specified for file" + sFilePath, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_FATAL);
                return string.Empty;
            }

            // Any one-character first segment counts as a drive letter, so "a\b" also becomes
            // "a:\b".
            if (nFirst == 1) //2nd character is ':'
            {
                path = path.Insert(nFirst, ":");
            }
            else
            {
                // A first segment longer than one character is treated as a host, so "srv\share"
                // gets the two-backslash prefix.
                path = path.Insert(0, Path.DirectorySeparatorChar == '/' ? "/" : @"\\");
            }
            return path;

        }
        private void vStartOnlineManagerPurgeThread(List<DeletedFile> lstDeletedFiles)
        {
            if (bBackupManagerAborted)
                return;
            new Thread(() =>
            {
                try
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                    // The flag is false only while this thread builds and sends the purge request.
                    // It returns to true whether the request returns normally or throws.
                    bShouldStartOMForPurge = false;
                    // Each call replaces oPurgeOnlineHandler with a new Delete handler built from
                    // this list.
                    oPurgeOnlineHandler = new Delete(lstDeletedFiles);
                    // The completion handler has an empty body, so a successful purge triggers
                    // nothing here.
                    oPurgeOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent);
                    oPurgeOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oPurgeOnlineHandler_OnlineHandlerErrorEvent);
                    oPurgeOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                    bShouldStartOMForPurge = true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Purge instance ... Ex.Message " + ex.Message, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);
                    bShouldStartOMForPurge = true;
                }
            }).Start();
        }
        private void vStartOnlineManagerRenameThread(List<RenamedPath> lstRenamedFiles)
        {
            if (bBackupManagerAborted)
                return;
            new Thread(() =>
            {
                // The thread only sets the invariant culture and delegates the work to
                // vCallOnlineRename.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                vCallOnlineRename(lstRenamedFiles);
                return;
            }).Start();
        }

        private void vCallOnlineRename(List<RenamedPath> lstRenamedFiles)
        {
            try
            {
                // Same pattern as the purge thread: the flag is false while the Rename request
                // runs and true again after it returns or throws.
                bShouldStartOMForRename = false;
                oRenameOnlineHandler = new Rename(lstRenamedFiles);
                // Rename completion and per-file delete results go to the purge methods, whose
                // bodies are empty, so only rename errors produce any output.
                oRenameOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent);
                oRenameOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oRenameOnlineHandler_OnlineHandlerErrorEvent);
                oRenameOnlineHandler.OnlineHandleDeleteFilesCompleteEvent += new OnlineHandlerBase.OnlineHandleDeleteFilesCompleteDelegate(oPurgeOnlineHandler_OnlineHandleDeleteFilesCompleteEvent);
                oRenameOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                bShouldStartOMForRename = true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Rename instance ... Ex.Message " + ex.Message, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);
                bShouldStartOMForRename = true;
            }
        }

        void oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
        }
        void oPurgeOnlineHandler_OnlineHandlerErrorEvent(DalvoniaSharedLib.DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Remove ErrorCode : " + enumErrorCode + "Error Message : " + sXMLResponse, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);
        }
        /// <summary>
        /// Rename errors are only logged, with the error code and response text.
        /// </summary>
        void oRenameOnlineHandler_OnlineHandlerErrorEvent(DalvoniaSharedLib.DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Rename ErrorCode : " + enumErrorCode + "Error Message : " + sXMLResponse, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);
        }
        void oPurgeOnlineHandler_OnlineHandleDeleteFilesCompleteEvent(Dictionary<string, bool> filesStates)
        {
        }

        /// <summary>
        /// Starts the thread for OnlineManager CheckDeDup
        /// </summary>
        private void vStartOnlineManagerCheckDeDupThread()
        {
            // Logged before the abort check, so this line appears even when the method then
            // returns without starting a thread.
            CoreStaticMembers.ologger.LogToFile("BEGIN  vStartOnlineManagerCheckDeDupThread .... ", GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);

            if (bBackupManagerAborted)
                return;
            new Thread(() =>
            {
                try
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                    // The GlobalDeDup handler and its timer are built only while
                    // bShouldStartOMForCheckDeDup is true. Later calls reuse the same handler and
                    // only send another request. After a failure the flag is set back, so the next
                    // call builds a fresh handler. The flag is tested and cleared under the request
                    // lock, so two calls never both build one.
                    lock (ODeDupLockObject)
                    if (bShouldStartOMForCheckDeDup)
                    {
                        CoreStaticMembers.ologger.LogToFile("Create CheckDeDup OnlinHandler Object ", GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);
                        bShouldStartOMForCheckDeDup = false;
                        oCheckDeDupOnlineHandler = new GlobalDeDup();
                        oCheckDeDupOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oCheckDeDupOnlineHandler_OnlineHandlerActionComplete);
                        oCheckDeDupOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oCheckDeDupOnlineHandler_OnlineHandlerError);
                        // Progress events share the upload progress method. Web-deleted lists go
                        // to the same queue-writing method the upload handler uses.
                        oCheckDeDupOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
                        oCheckDeDupOnlineHandler.DeDuplicationFailedEvent += new OnlineHandlerBase.DeDuplicationCheckFailedDelegate(oCheckDeDupOnlineHandler_DeDuplicationFailedEvent);
                        oCheckDeDupOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oCheckDeDupOnlineHandler_UploadFilesCompleteEvent);
                        oCheckDeDupOnlineHandler.OnlineHandlerWebDeletedFilesCompleteEvent += OnlineHandler_WebDeletedFilesCompleteEvent;
                        oCheckDeDupOnlineHandler.OnlineHandlerUserFlagsUpdatedEvent += new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);
                        // Start a timer for heart beat; the one of a failed handler before it stops.
                        if (oGlobalDeDupTimer != null)
                            oGlobalDeDupTimer.Dispose();
                        oGlobalDeDupTimer = new System.Timers.Timer();
                        // The heartbeat timer elapses every 15000 ms, calling
                        // oGlobalDeDupTimer_Elapsed. System.Timers.Timer repeats by default and
                        // raises Elapsed on a thread-pool thread.
                        oGlobalDeDupTimer.Interval = 15000;
                        oGlobalDeDupTimer.Elapsed += new System.Timers.ElapsedEventHandler(oGlobalDeDupTimer_Elapsed);
                        oGlobalDeDupTimer.Enabled = true;
                    }
                    CoreStaticMembers.ologger.LogToFile("WAITING BIGIN  vStartOnlineManagerCheckDeDupThread .... ", GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);
                    // Sending under the same lock means concurrent calls send one at a time. The
                    // abort flag is re-checked after the wait, so no request goes out once the
                    // manager is aborted.
                    lock (ODeDupLockObject)
                    {
                        if (bBackupManagerAborted)
                            return;
                        CoreStaticMembers.ologger.LogToFile("WAITING END  vStartOnlineManagerCheckDeDupThread .... ", GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);
                        CoreStaticMembers.ologger.LogToFile("Send CheckDeDup Request to OM ", GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);
                        oCheckDeDupOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                    }
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM CheckDeDup instance ... Ex.Message " + ex.Message, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_ERROR);
                    // A thread abort is swallowed by the empty catch above and does not reach this
                    // reset.
                    bShouldStartOMForCheckDeDup = true;
                }
            }).Start();
        }

        void oCheckDeDupOnlineHandler_UserFlagsUpdateEvent(int nFlags)
        {
            // Forwards the flags unchanged, and only when the event has subscribers.
            if (BackupManagerBackupManagerUserFlagsUpdatedEvent != null)
                BackupManagerBackupManagerUserFlagsUpdatedEvent(nFlags);
        }

        /// <summary>
        /// Handles one batch of results from the dedup handler. filesName and errorCode are read as
        /// parallel arrays, so errorCode[i] belongs to filesName[i].
        /// </summary>
        void oCheckDeDupOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile("Begin  " + "oCheckDeDupOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);
            for (int i = 0; i < filesName.Length; i++)
            {
                // Thread Abort 
                if (bBackupManagerAborted)
                    return;
                // The name is passed through sDecodeFrom64 before it is used as a local path.
                string sFile = sDecodeFrom64(filesName[i].sFileName);
                // Waits until eventWaitForBulkProcessing is signalled, then drops the file from
                // the backup list. While the event stays unset, this file and the rest of the
                // batch wait.
                m_backupList.eventWaitForBulkProcessing.WaitOne();
                m_backupList.RemoveEntry(new System.IO.FileInfo(sFile));
                //File extension is .sgsthumb for thumbnail carefully deal with it......
                if (System.IO.Path.GetExtension(filesName[i].sFileGUID) == ".sgsthumb")
                {
                    System.IO.File.Delete(Path.Combine(CoreStaticMembers.oSettings.TempFolderPath, Path.GetFileName(sDecodeFrom64(filesName[i].sFileGUID))));
                }
                else
                {
                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        // DateTime.FromFileTimeUtc reads lModificationDate as a Windows file time
                        // in UTC. The versioning entry is added whatever errorCode[i] holds.
                        CoreStaticMembers.oVersioningManager.AddItem(sFile, DateTime.FromFileTimeUtc(filesName[i].lModificationDate), filesName[i].lFileSize, filesName[i].nFileFlags);
                        //release the semaphore after IssueInfo is added because in VLPP 3.x we terminate the plugin if the versioning size > _Configurations.DeDupTempLimit,
                        //so after the checkDeDupResult for the file is send we can't terminate because version list size may be greater, in that case ACE is got killed and the issue info for the 
                        //last file still not written to disk because it would have been on its way for sending to Versioning.because the versioning size is checked before sending the result
                        try
                        {
                            // A release beyond the semaphore's maximum throws
                            // SemaphoreFullException, which is ignored, so the count simply stays
                            // at its maximum.
                            oDeDupTempLimitSemaphore.Release();
                        }
                        catch (SemaphoreFullException)
                        {
                        }
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");
                    }
                }


                // Add in File Report
                if (errorCode[i] == DalvoniaErrorCodes.SUCCESS)
                {
                    _filesReportManager.AddFile(sFile, FilesReportHelper.FileState.Success, (FileFlags.FlagsNumbers)filesName[i].nFileFlags);
                    try
                    {
                        // Settings is fetched here into a local that hides the oSettings field
                        // inside this block.
                        Settings oSettings = Settings.GetInstance();
                        if (oSettings._Configurations.EnbaleHybridBackup == true)
                        {
                            // sFile be compressed by acw into s with a hybridfilter so we need the name that acw works with it. it will be sHYBE for exe
                            ApplyHybridBackup(filesName[i], sFile, false, false, true, "");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A hybrid failure is logged for that file only and does not stop the
                        // batch.
                        CoreStaticMembers.ologger.LogException("Hybrid backup failed for the file : " + sFile, ex);
                    }
                }
            }

            nUploadedCountPerBackupRun = nUploadedCountPerBackupRun + filesName.Length;
            // With nPopulatedCount at zero no percentage is computed, and dTotalProgress keeps its
            // last value.
            if (oFilesPopulator.nPopulatedCount > 0)
            {
                // Progress is the share of populated files reported so far: 50 of 200 gives 25.
                // Only exactly 100 resets both counters for the next run, so 210 of 200, giving
                // 105, leaves them as they are.
                dTotalProgress = ((double)nUploadedCountPerBackupRun / (double)oFilesPopulator.nPopulatedCount) * 100;
                if (dTotalProgress == 100)
                {
                    nUploadedCountPerBackupRun = 0;
                    oFilesPopulator.nPopulatedCount = 0;
                }
            }
            CoreStaticMembers.ologger.LogToFile("End  " + "oCheckDeDupOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, GenieLog.LogActionStatus.LAS_SUCCESS, GenieLog.LogActionType.LAT_CODE_INFO);
        }

        void _ICompressorBackupPlugin_ReportedSpeedEvent(double dSpeed)
        {
            // Stores only the most recent speed reported by the compressor plugin.
            dCurrentSpeed = dSpeed;
        }

        /// <summary>
        /// Reports per-file hybrid progress to listeners as PS_CREATING with a file count of one.
        /// dWholePercentage is not passed on.
        /// </summary>
        void HybridProgress(string sFileName, double dPercentage, double dWholePercentage)
        {
            BackupProgressInfo oProgressInfo = new BackupProgressInfo();
            oProgressInfo.sFullFileName = sFileName;
            oProgressInfo.sFileName = Path.GetFileName(oProgressInfo.sFullFileName);
            oProgressInfo.enumProgressState = BackupProgressState.PS_CREATING;
            oProgressInfo.dFileProgressPercentage = dPercentage;
            oProgressInfo.nFilesCount = 1;
            BackupManagerProgressEvent(oProgressInfo);
        }
        #region Progress Event

        /// <summary>
        /// Same shape as HybridProgress but tagged PS_SCAN. Only the per-file percentage is
        /// forwarded, and dWholePercentage is ignored.
        /// </summary>
        void _ICompressorBackupPlugin_ReportedProgressEvent(string sFileName, double dPercentage, double dWholePercentage)
        {
            BackupProgressInfo oProgressInfo = new BackupProgressInfo();
            oProgressInfo.sFullFileName = sFileName;
            oProgressInfo.sFileName = Path.GetFileName(oProgressInfo.sFullFileName);
            oProgressInfo.enumProgressState = BackupProgressState.PS_SCAN;
            oProgressInfo.dFileProgressPercentage = dPercentage;
            oProgressInfo.nFilesCount = 1;
            BackupManagerProgressEvent(oProgressInfo);
        }
        #endregion
    }
}

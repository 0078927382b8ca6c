/*
 * Handles network changes for the backup manager and copies files into the hybrid repository. When
 * the network changes, the connection type is checked first and then the SSID; a rejected
 * connection stops the manager and raises an error, and an allowed one resumes it unless it is
 * paused. Hybrid copies read the source in CopyBufferSize chunks and report progress as they go.
 * They stop on abort or pause, or on a reindex abort while a reindex runs, and they verify the
 * result by length before stamping the modification time. CopyHybridFileEx can read from a VSS
 * shadow copy and write a Zip64 archive, which can be encrypted. AllowFileHybridBackup decides
 * from free space and the size limit whether a file may enter the repository, purging when needed.
 * The shared state is the hybrid DB manager (guarded by DBLock), the cached check result (guarded
 * by PurgeLock) and the VSS manager instance (guarded by VssInstanceLock).
 */
using System;
using System.Linq;
using System.Text;
using GenieLog;
using Dalvonia.CommonTypes;
using DalvoniaSharedLib;
using System.IO;
using Dalvonia.VSSManager;
using VSSManager;
using System.Threading;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.ComTypes;
using Ionic.Zip;

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        /// <summary>
        /// Moves every entry of DicSkippedFiles into m_backupList with its recorded reason, except
        /// files that the versioning manager reports as manually watched and not yet ready. Entries
        /// whose fsiFile is null bypass that check and are still added. DicSkippedFiles itself is
        /// not cleared here.
        /// </summary>
        void vAddSkippedFilesToMainBackupList()
        {
            foreach (SkippedItems item in DicSkippedFiles.Values)
            {
                //First check file info: Used in case of auto machine
                if (item.Item.fsiFile != null 
                    && !CoreStaticMembers.oVersioningManager.bBackupManuallyWatchedFile((FileInfo)item.Item.fsiFile))// won't add file to backup list, it's manual watch and it's not ready for backup
                {
                    CoreStaticMembers.ologger.LogToFile(String.Format("File: {0} is under manual watch and is not ready for backup.. skip adding to backup list", item.Item.fsiFile.FullName));
                    continue;
                }

                m_backupList.AddEntry(item.Item.fsiFile, true, item.Reason);
            }
        }


        /// <summary>
        /// Runs on each network change. bHandleNetworkConnection goes first with bCallResume left
        /// at true, so an allowed connection may already have called Resume. A rejected one returns
        /// here after Stop. Exceptions are logged and swallowed so they never reach the event
        /// source.
        /// </summary>
        private void NetworkAvailabilityChanged(object sender, EventArgs e)
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Network change Occured ", LogActionStatus.s_Completed, LogActionType.s_NoAction);
                // A true result means the manager was already stopped and the error event was
                // raised, so nothing else should run.
                if (bHandleNetworkConnection())
                    return;

                // If the change leaves no network available, nothing further happens here, and the
                // manager is not stopped for that reason.
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    CoreStaticMembers.ologger.LogToFile("Network change Occured .... Network Connected ", LogActionStatus.s_Completed, LogActionType.s_NoAction);
                    // The online handlers are resumed only when the manager is not paused, the
                    // same condition that guards Resume in bHandleNetworkConnection.
                    if(!bBackupManagerPaused)
                        vResumeOnlineHandlers(false);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns true when the connection is rejected, after stopping and reporting through
        /// BackupManagerErrorOcurredEvent.
        /// The connection type is checked before the SSID. Resume only runs when allowed, when
        /// bCallResume is set, and when not paused.
        /// </summary>
        public bool bHandleNetworkConnection(bool bCallResume = true)
        {
            ConnectionsType ct = new ConnectionsType();
            if (!ct.bIsConnectionTypeAllowed())
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ........  DisAllowed Connection Type  ", LogActionStatus.s_Completed, LogActionType.s_NoAction);
                // Stop comes before the error event, so listeners see a manager that is already
                // stopped.
                Stop(true, false);
                BackupManagerErrorOcurredEvent.Invoke(DalvoniaErrorCodes.BackupManager_InvalidConnection, "InvalidConnectionType");
                return true;
            }

            Dalvonia.WifiManager.WifiManager wifiManager = new Dalvonia.WifiManager.WifiManager();
            // The SSID is checked only once the connection type has passed. Both rejections log
            // the same text but report different error codes.
            if(!wifiManager.IsSSIDAllowed())
            {
                CoreStaticMembers.ologger.LogToFile("SSID is not allowed");
                CoreStaticMembers.ologger.LogToFile("BackupManager ........  DisAllowed Connection Type  ", LogActionStatus.s_Completed, LogActionType.s_NoAction);
                Stop(true, false);
                BackupManagerErrorOcurredEvent.Invoke(DalvoniaErrorCodes.BackupManage_SSIDNotAllowed, "InvalidConnectionType");
                return true;
            }
            CoreStaticMembers.ologger.LogToFile("BackupManager ........  Allowed Connection Type", LogActionStatus.s_Completed, LogActionType.s_NoAction);
            if (bCallResume)
            {
                if (!(bBackupManagerPaused))
                {
                    // This is reached only for an allowed connection, with bCallResume set and the
                    // manager not paused. A caller passing false gets only the check and the
                    // rejection handling.
                    Resume(false, false);
                }
            }
            return false;
        }



        /// <summary>
        /// Reverses sEncodeTo64: the base64 text is turned back into bytes and read as UTF-8. Input
        /// that is not valid base64 makes Convert.FromBase64String throw a FormatException.
        /// </summary>
        string sDecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            return System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        /// <summary>
        /// Encodes the UTF-8 bytes as base64, so non-ASCII text round-trips through sDecodeFrom64.
        /// Example: "abc" is the bytes 61 62 63, which encode to "YWJj".
        /// </summary>
        string sEncodeTo64(string data)
        {
            byte[] encData_byte = System.Text.Encoding.UTF8.GetBytes(data);
            return Convert.ToBase64String(encData_byte);
        }

        /// <summary>
        /// Raises one BackupManagerProgressEvent for sFileName with state BackingUp, a file count
        /// of 1 and bIsXDeltaProgress set. No real percentage is computed; the fixed -99 is passed
        /// as is.
        /// </summary>
        private void vSendXDeltaOPorogress(string sFileName)
        {
            BackupProgressInfo _md = new BackupProgressInfo();
            _md.sFullFileName = sFileName;
            _md.sFileName = Path.GetFileName(_md.sFullFileName);
            _md.enumProgressState = BackupProgressState.BackingUp;
            _md.dFileProgressPercentage = -99;
            _md.nFilesCount = 1;
            _md.bIsXDeltaProgress = true;

            BackupManagerProgressEvent(_md);
        }

        /// <summary>
        /// Reports VSS snapshot creation as a progress entry with a fixed label and bIsVssProgress
        /// set. Unlike the xdelta report, nFilesCount keeps its default value.
        /// </summary>
        void _VSSManager_CreatingVssSnapshtEvent()
        {
            BackupProgressInfo _md = new BackupProgressInfo();
            _md.sFullFileName = "VSS snapshot";
            _md.sFileName = "VSS snapshot";
            _md.enumProgressState = BackupProgressState.BackingUp;
            _md.dFileProgressPercentage = -99;

            _md.bIsVssProgress = true;
            BackupManagerProgressEvent(_md);
        }
        #region Hybrid
        /// <summary>
        /// Copies source to destination chunk by chunk and reports HybridProgress for originalPath
        /// after each chunk. It returns true only when the copy reached the end and the destination
        /// length equals the source length; the time stamp then gets up to five attempts, and a
        /// failure there still returns true. An abort, a pause or a read/write exception deletes
        /// the partial destination and returns false. A failure to open the source throws straight
        /// out; a failure to open the destination closes the source and rethrows.
        /// </summary>
        private bool CopyHybridFile(string source, string destination, string originalPath, DateTime modificationDateInUTC)
        {
            string destinationDirectory = Path.GetDirectoryName(destination);
            // Returns false before touching anything when there is no directory part. Example: a
            // bare file name such as "a.txt" gives an empty directory.
            if (string.IsNullOrEmpty(destinationDirectory))
                return false;

            // CreateDirectory also returns the folder when it already exists, so an existing
            // repository folder passes the check below.
            DirectoryInfo createdDestinationDir = Directory.CreateDirectory(destinationDirectory);

            if (!createdDestinationDir.Exists)
                return false;

            //Attempt deleting the destination file if it already exists
            if (File.Exists(destination))
            {
                CoreStaticMembers.ologger.LogToFile("Deleting old version in hybrid repo");
                int retries = 0;
                // Makes at most five delete calls. File.Delete is not inside a try here, so an
                // exception from it, for example on a locked file, leaves the method.
                do
                {
                    File.Delete(destination);
                    retries++;
                } while (File.Exists(destination) && retries < 5);

                // A file that survives deletion is only logged, and the copy still goes ahead.
                if (File.Exists(destination))
                    CoreStaticMembers.ologger.LogError(String.Format("Failed deleting \"{0}\"", destination));
            }

            // FileShare.Read lets other processes only read, so opening fails while another
            // process holds the file open for writing.
            FileStream fsSrc = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize, FileOptions.SequentialScan);
            FileStream fsdst;
            try
            {
                // OpenOrCreate does not truncate. If an older and longer file survived the delete
                // loop, its tail remains, the size check below fails and the file is then deleted.
                fsdst = new FileStream(destination, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, CopyBufferSize);
            }
            catch
            {
                fsSrc.Close();
                throw;
            }

            bool bISSomeException = false;
            FileInfo finf = null;

            byte[] buffer = new byte[CopyBufferSize];

            int numBytes = 0;

            ulong total = 0;

            try
            {
                finf = new FileInfo(source);
                while ((numBytes = fsSrc.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // While a reindex runs, only IsHybridReindexingAborted stops the copy.
                    // Otherwise the manager's abort or pause flags do, so pausing the manager does
                    // not interrupt a reindex copy.
                    if ((_bHybridReIndexStarted && IsHybridReindexingAborted()) || ((bBackupManagerAborted || bBackupManagerPaused) && !_bHybridReIndexStarted))
                    {
                        bISSomeException = true;
                        break;
                    }

                    fsdst.Write(buffer, 0, numBytes);

                    total += (ulong)numBytes;

                    // Example: after 3 MB of a 12 MB source the percentage is 25. An empty source
                    // never enters the loop, so this division is never reached with a length of 0.
                    double percentage = (((double)(total) / (double)finf.Length) * 100);

                    HybridProgress(originalPath, percentage, 100);

                    buffer = new byte[CopyBufferSize];
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying hybrid file: " + destination);
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                bISSomeException = true;
            }

            // The final 100% is reported only on success. An empty source gets this report without
            // any report per chunk before it.
            if (!bISSomeException)
                HybridProgress(originalPath, 100, 100);

            try
            {
                // The streams are closed before verification, so the FileInfo length read next
                // reflects everything written. Errors while closing are ignored.
                fsSrc.Close();
                fsSrc.Dispose();
                fsdst.Close();
                fsdst.Dispose();
            }
            catch (Exception) { }

            if (!bISSomeException)
            {
                CoreStaticMembers.ologger.LogToFile("Copy hybrid File done");

                bool bVerified = true;

                try
                {
                    FileInfo _finfResult = new FileInfo(destination);
                    int retries = 0;

                    // A size mismatch, or no source info, counts as a failed copy. The destination
                    // is then deleted with up to 5 attempts, and the method returns false.
                    if (finf == null || _finfResult.Length != finf.Length)
                    {
                        bVerified = false;
                        bISSomeException = true;
                        CoreStaticMembers.ologger.LogError("Failed copying hybrid file, the destination file differs in size");
                        do
                        {
                            CoreStaticMembers.ologger.LogToFile("deleting file: " + destination);
                            try
                            {
                                File.Delete(destination);
                            }
                            catch (Exception) { }

                            retries++;
                        } while (File.Exists(destination) && retries < 5);
                    }
                }
                catch (Exception) { }

                // bVerified stays true if reading the destination info threw, because that
                // exception is swallowed before the flag can change. The time stamp is then still
                // attempted.
                if (bVerified)
                {
                    int maxTries = 0;
                    bool success = false;

                    // Tries up to five times, 500 ms apart. After the fifth failure the loop ends,
                    // and the return value still reflects only the copy result.
                    do
                    {
                        try
                        {
                            File.SetLastWriteTimeUtc(destination, modificationDateInUTC);
                            success = true;
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed setting hybrid modification date for file: " + destination);
                            CoreStaticMembers.ologger.LogException("Exception: ", ex);
                            Thread.Sleep(500);
                            maxTries++;
                        }

                        if (maxTries >= 5)
                            break;
                    } while (!success);
                }
            }
            else
            {
                // An aborted or failed copy gets a single delete attempt, and errors from it are
                // ignored.
                CoreStaticMembers.ologger.LogToFile("Copy hybrid File aborted");
                CoreStaticMembers.ologger.LogToFile("deleting file: " + destination);
                try
                {
                    File.Delete(destination);
                }
                catch (Exception) { }
            }

            return !bISSomeException;
        }
        /// <summary>
        /// Works like CopyHybridFile, but reads from a VSS shadow copy when EnableVSSForFile asks
        /// for one and a volume path is found, and from the live file otherwise. It can write a
        /// single-entry Zip64 archive instead of raw bytes. During a reindex, progress goes to
        /// ReindexProgress with running totals instead of HybridProgress. Success requires the byte
        /// count read to equal the source length, and an uncompressed copy must also pass
        /// VerifyNormalCopyResult. Any failure deletes the destination and returns false.
        /// </summary>
        private bool CopyHybridFileEx(string source, string destination, string originalPath, DateTime modificationDateInUTC, bool isCompressed, bool isEncrypted, string encryptionPassword)
        {
            string destinationDirectory = Path.GetDirectoryName(destination);
            if (string.IsNullOrEmpty(destinationDirectory))
                return false;

            DirectoryInfo createdDestinationDir = Directory.CreateDirectory(destinationDirectory);

            if (!createdDestinationDir.Exists)
                return false;

            //define which source file to copy from, this will be the orinal source file if no VSS
            //or will be fetched from shadow copy if VSS is to be used
            bool bUseVSS = true;
            String sFileToCopyFrom = "";

            FileInfo sourceFileInfo = null;

            try
            {
                sourceFileInfo = new FileInfo(source);
                //try getting a shadow copy of the file
                bool bForceVSS = false;
                // Three outcomes are used: SkipFile returns false at once, ForceVSS asks for a
                // shadow copy path, and any other value reads the live file.
                VSSError vssError = EnableVSSForFile(source);

                if (vssError == VSSError.SkipFile)
                {
                    CoreStaticMembers.ologger.LogToFile("File is being written to by another process, skipping Hybrid backup: " + source);
                    return false;
                }
                else
                    bForceVSS = (vssError == VSSError.ForceVSS);

                if (bForceVSS)
                {
                    // _VSSManager is created on first use and used under VssInstanceLock, so
                    // concurrent copies share one instance and do not race to create it.
                    lock (VssInstanceLock)
                    {
                        if (_VSSManager == null)
                        {
                            _VSSManager = VSSSnapshotManager.GetInstance();
                            _VSSManager.SetLog(CoreStaticMembers.ologger);
                        }
                        _VSSManager.GetVssVolumePath(source, ref sFileToCopyFrom);
                    }

                    // When no shadow path comes back, the copy falls back to the live file instead
                    // of failing.
                    if (string.IsNullOrEmpty(sFileToCopyFrom))
                    {
                        bUseVSS = false;
                        sFileToCopyFrom = source;
                    }
                }
                else
                {
                    bUseVSS = false;
                    sFileToCopyFrom = source;
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed initializing Hybrid+ for file: " + source, e);
                return false;
            }

            if (string.IsNullOrEmpty(sFileToCopyFrom))
            {
                CoreStaticMembers.ologger.LogError("No source file specified to copy Hybrid+ from");
                return false;
            }

            //Attempt deleting the destination file if it already exists
            if (File.Exists(destination))
            {
                CoreStaticMembers.ologger.LogToFile("Deleting old version in hybrid repo");
                int retries = 0;
                // Same bounded delete as in CopyHybridFile. This File.Delete is outside any try,
                // so an exception from it leaves the method.
                do
                {
                    File.Delete(destination);
                    retries++;
                } while (File.Exists(destination) && retries < 5);

                if (File.Exists(destination))
                    CoreStaticMembers.ologger.LogError(String.Format("Failed deleting \"{0}\"", destination));
            }

            bool bISSomeException = false;

            byte[] buffer = new byte[CopyBufferSize];

            int numBytes = 0;

            ulong total = 0;

            // inf always describes the live source, even when the bytes come from a shadow copy.
            // The percentage and the final length check therefore use the live file's size.
            FileInfo inf = new FileInfo(source);

            if (bUseVSS)
            {
                CoreStaticMembers.ologger.LogToFile("Using VSS on Hybrid file: " + source);
                CoreStaticMembers.ologger.LogToFile("VSS Path: " + sFileToCopyFrom);
            }

            FileStream fsDst = null;
            ComStreamWrapper fsSrc = null;

            IStream stream = null;
            ZipOutputStream compStream = null;

            try
            {
                // The chosen path, which may be a shadow copy volume path, is opened as a COM
                // IStream and wrapped so it can be read like a .NET stream.
                SharedWin32.SHCreateStreamOnFile(sFileToCopyFrom, 0x00000000 | 0x00000020, ref stream);
                fsSrc = new ComStreamWrapper(stream);

                // FileMode.Create truncates any old file that survived the delete loop, unlike the
                // OpenOrCreate used in CopyHybridFile.
                fsDst = new FileStream(destination, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, CopyBufferSize);

                if (isCompressed)
                {
                    // The zip writer takes fsDst as its output, so compressed bytes reach the file
                    // only through compStream.
                    compStream = new ZipOutputStream(fsDst);
                    // Zip64 is always on, so entries larger than the classic zip size limits need
                    // no special case.
                    compStream.EnableZip64 = Zip64Option.Always;
                    compStream.CompressionLevel = Ionic.Zlib.CompressionLevel.Level6;
                    if (isEncrypted)
                    {
                        // Encryption is set only inside the compression branch. With isEncrypted
                        // true and isCompressed false, the bytes are written unencrypted.
                        compStream.Encryption = EncryptionAlgorithm.WinZipAes256;
                        compStream.Password = encryptionPassword;
                    }

                    // The single entry is named after the source file name alone, without its
                    // folder.
                    compStream.PutNextEntry(sourceFileInfo.Name);
                }
            }
            catch (Exception ex)
            {
                // On an open failure, whichever streams exist are closed and the copy is marked
                // failed. The copy loop is skipped and the destination is deleted below.
                CoreStaticMembers.ologger.LogException("Exception while Copying Hybrid File: " + source, ex);

                if (fsDst != null)
                {
                    fsDst.Close();
                    fsDst.Dispose();
                }

                if (fsSrc != null)
                {
                    fsSrc.Close();
                    fsSrc.Dispose();
                }

                bISSomeException = true;
            }

            if (!bISSomeException)
            {
                try
                {
                    while ((numBytes = fsSrc.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The same stop rule as CopyHybridFile: a reindex abort during a reindex,
                        // otherwise the manager's abort or pause flags.
                        if ((_bHybridReIndexStarted && IsHybridReindexingAborted()) || ((bBackupManagerAborted || bBackupManagerPaused) && !_bHybridReIndexStarted))
                        {
                            bISSomeException = true;
                            break;
                        }

                        total += (ulong)numBytes;

                        if (isCompressed)
                        {
                            compStream.Write(buffer, 0, numBytes);
                            compStream.Flush();
                        }
                        else
                            fsDst.Write(buffer, 0, numBytes);

                        double percentage = (((double)(total) / (double)inf.Length) * 100);

                        if (!_bHybridReIndexStarted)
                            HybridProgress(originalPath, percentage, 100);
                        else
                        {
                            // _totalReindexSizeProcessed grows by each chunk across the whole
                            // reindex run. The count fields are passed through unchanged here.
                            _totalReindexSizeProcessed += numBytes;
                            ReindexProgress(_totalReindexCountProcessed, _totalReindexSizeProcessed, _totalReIndexCount, _totalReindexSize);
                        }

                        buffer = new byte[CopyBufferSize];
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception copying Hybrid+ file: " + source, ex);
                    bISSomeException = true; 
                }
                
                try
                {
                    // compStream is closed before fsDst so the archive's closing records are
                    // written before the file is closed.
                    if (compStream != null)
                    {
                        compStream.Close();
                        compStream.Dispose();
                    }

                    fsDst.Close();
                    fsDst.Dispose();
                    fsSrc.Close();
                    fsSrc.Dispose();
                }
                catch (Exception) { }
            }

            // The length comparison applies only to raw copies, because a zip destination's length
            // differs from the source's.
            if (!bISSomeException && !isCompressed)
            {
                //we are not compressing, verify that destination file = source file (in terms of length)
                if (!DalvoniaSharedLib.StaticHelpers.VerifyNormalCopyResult(source, destination))
                    bISSomeException = true;
            }

            if (!bISSomeException)
            {
                CoreStaticMembers.ologger.LogToFile("Copy hybrid File done");

                // The final progress report goes to the same channel as the reports per chunk:
                // HybridProgress normally, ReindexProgress during a reindex.
                if (!_bHybridReIndexStarted)
                    HybridProgress(originalPath, 100, 100);
                else
                    ReindexProgress(_totalReindexCountProcessed, _totalReindexSizeProcessed, _totalReIndexCount, _totalReindexSize);


                bool bVerified = true;

                try
                {
                    int retries = 0;
                    // This compares bytes read against the source length taken before the copy. A
                    // file that changed size during the copy fails here, and the destination is
                    // removed. The method then returns false.
                    if (inf.Length != (long)total)
                    {
                        bVerified = false;
                        bISSomeException = true;
                        CoreStaticMembers.ologger.LogError("Failed copying hybrid file, the destination file differs in size");
                        do
                        {
                            CoreStaticMembers.ologger.LogToFile("deleting file: " + destination);
                            try
                            {
                                File.Delete(destination);
                            }
                            catch (Exception) { }

                            retries++;
                        } while (File.Exists(destination) && retries < 5);
                    }
                }
                catch (Exception) { }

                // Tries up to five times, 500 ms apart, as in CopyHybridFile. A failed time stamp
                // does not change the return value.
                if (bVerified)
                {
                    int maxTries = 0;
                    bool success = false;

                    do
                    {
                        try
                        {
                            File.SetLastWriteTimeUtc(destination, modificationDateInUTC);
                            success = true;
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed setting hybrid modification date for file: " + destination);
                            CoreStaticMembers.ologger.LogException("Exception: ", ex);
                            Thread.Sleep(500);
                            maxTries++;
                        }

                        if (maxTries >= 5)
                            break;
                    } while (!success);
                }
            }
            else
            {
                // An aborted or failed copy gets a single delete attempt, and errors from it are
                // ignored.
                CoreStaticMembers.ologger.LogToFile("Copy hybrid File aborted");
                CoreStaticMembers.ologger.LogToFile("deleting file: " + destination);
                try
                {
                    File.Delete(destination);
                }
                catch (Exception) { }
            }

            return !bISSomeException;
        }
        /// <summary>
        /// Adds one record (hash, path, size, Flags) to the hybrid DB. Under DBLock it creates the
        /// DB manager on first use and the DB file when it is missing, then connects and prepares
        /// the writers before each insert. This setup is serialized with the DB setup in
        /// AllowFileHybridBackup.
        /// </summary>
        private void InsertHybridRecord(ulong hash, string path, int Flags, ulong fileSize)
        {
            Settings settings;
            lock (DBLock)
            {
                settings = Settings.GetInstance();
                if (_hybridDB == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Creating new DB Manager instance");
                    _hybridDB = new Dalvonia.HybridBackup.HybridDBManager(settings._DalvoniaPaths.HybridDBPath);
                }

                if (!File.Exists(settings._DalvoniaPaths.HybridDBPath))
                {
                    _hybridDB.CreateDB();
                }

                _hybridDB.ConnectDB();
                _hybridDB.CheckInitWriters();

                _hybridDB.InsertFile(hash, path, fileSize, Flags);
            }
        }
        /// <summary>
        /// Decides whether a file of currentFileSize may enter the hybrid repository. The answer is
        /// cached in bLastCheckResult and lastCheckTime under PurgeLock. Low free space, or a total
        /// over the configured limit, calls PurgeHybridBackup when purgeWhenNecessary is set, and
        /// its result is returned. The method also returns false on a file above the limit, a
        /// missing folder or root, or zero free space.
        /// </summary>
        private bool AllowFileHybridBackup(ulong currentFileSize, bool purgeWhenNecessary = true)
        {
            lock (PurgeLock)
            {
                //we only accept these conditions when lastCheckTime is SET to MinVal, meaning its still not used
                //or we need to purge (regardless of checking seconds)... sigh
                TimeSpan ts = (DateTime.Now - lastCheckTime);
                Settings st = Settings.GetInstance();

                string szMinFileSizeCheck = st.GetValue("Hybrid:MinFileSizeCheck", Settings.SettingsType.STGeneral);
                ulong nMinFileSizeCheck = 0;
                if (!string.IsNullOrEmpty(szMinFileSizeCheck))
                {
                    try
                    {
                        // A value that cannot be parsed, including a negative one that overflows,
                        // falls back to 0, which turns off the size shortcut.
                        nMinFileSizeCheck = Convert.ToUInt64(szMinFileSizeCheck);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed getting minimum file size to purge, will only check date rule", ex);
                        nMinFileSizeCheck = 0;
                    }
                }

                int nMinSizeCheckSecs = 0;
                string szMinSizeCheckSecs = st.GetValue("Hybrid:MinSizeCheckSecs", Settings.SettingsType.STGeneral);
                if (!string.IsNullOrEmpty(szMinSizeCheckSecs))
                {
                    try
                    {
                        // A value that cannot be parsed falls back to 0. The time shortcut then
                        // applies only if the elapsed time comes out negative.
                        nMinSizeCheckSecs = Convert.ToInt32(szMinSizeCheckSecs);
                    }
                    catch (Exception)
                    {
                        nMinSizeCheckSecs = 0;
                    }
                }

                // Example: with MinSizeCheckSecs at 30 and a check 10 s ago, the cached answer is
                // returned. So it is for a 1 MB file when MinFileSizeCheck is 5 MB, even on the
                // very first call, which returns the initial bLastCheckResult.
                if ((ts.TotalSeconds < nMinSizeCheckSecs && lastCheckTime != DateTime.MinValue) || // allow skip using last check time & timeout
                    (currentFileSize < nMinFileSizeCheck && nMinFileSizeCheck != 0)) // allow skip if file size bellow minimum file size
                {
                    return bLastCheckResult;
                }

                //get drive info for drive containing hybrid folder
                if (string.IsNullOrEmpty(st._Configurations.HybridBackupFolder))
                {
                    CoreStaticMembers.ologger.LogError("Could not determine hybrid drive path");
                    bLastCheckResult = false;
                    return false;
                }

                string strRoot = Directory.GetDirectoryRoot(st._Configurations.HybridBackupFolder);
                if (string.IsNullOrEmpty(strRoot))
                {
                    CoreStaticMembers.ologger.LogError("Could not determine hybrid drive root");
                    bLastCheckResult = false;
                    return false;
                }

                //calculate free space on hybrid drive
                ulong ulFreeSpaceBytes = GetHybridDriveFreeSpace();

                CoreStaticMembers.ologger.LogToFile("Available free space on disk: " + ulFreeSpaceBytes + " bytes");
                CoreStaticMembers.ologger.LogToFile("File size: " + currentFileSize + " bytes");

                // A ulong cannot be negative, so this catches exactly 0, which
                // GetHybridDriveFreeSpace also returns on error. This path does not update
                // lastCheckTime.
                if (ulFreeSpaceBytes <= 0)
                {
                    CoreStaticMembers.ologger.LogError("Drive seems to be full or no space is avaialable");
                    return false;
                }

                bool bPurge = false;
                if (st._Configurations.LimitHybridBackupSize)
                {
                    // Example: a HybridSizeinGB of 2 gives 2 × 1024³ = 2,147,483,648 bytes.
                    ulong maxBytes = ((ulong)st._Configurations.HybridSizeinGB * (ulong)1024 * (ulong)1024 * (ulong)1024);
                    if (currentFileSize > maxBytes)
                    {
                        CoreStaticMembers.ologger.LogError("File size is larger than hybrid limit, file will be skipped");
                        bLastCheckResult = false;
                        return false;
                    }

                    // The DB instance and file are created under DBLock, as InsertHybridRecord does.
                    lock (DBLock)
                    {
                        if (_hybridDB == null)
                        {
                            CoreStaticMembers.ologger.LogToFile("Creating new DB Manager instance");
                            _hybridDB = new Dalvonia.HybridBackup.HybridDBManager(st._DalvoniaPaths.HybridDBPath);
                        }

                        if (!File.Exists(st._DalvoniaPaths.HybridDBPath))
                        {
                            _hybridDB.CreateDB();
                        }
                    }
                    ulong nCurrTotalSize = 0;
                    // GetTotalSize runs after DBLock has been released.
                    _hybridDB.GetTotalSize(out nCurrTotalSize);
                    ulong ulTotalWithCurrent = currentFileSize + nCurrTotalSize;
                    // Example: with a 2 GB limit, a DB total of 1.9 GB and a 200 MB file, the sum
                    // is 2.1 GB, so a purge is needed.
                    bPurge = ulTotalWithCurrent > maxBytes;
                }

                // The time is stamped only after a full check has run, so the time shortcut counts
                // from the last complete check.
                lastCheckTime = DateTime.Now;
                if (ulFreeSpaceBytes < currentFileSize || bPurge)
                {
                    //we are low on space, time to purge!
                    if (purgeWhenNecessary)
                    {
                        // The size that is needed is passed to the purge, and its result becomes
                        // the cached answer for later shortcut returns.
                        bLastCheckResult = PurgeHybridBackup(currentFileSize);
                        CoreStaticMembers.ologger.LogToFile("Hybrid Purge result: " + (bLastCheckResult ? "Success" : "Failed"));
                        return bLastCheckResult;
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogToFile("Purge is disabled");
                        // With purging off, the file is allowed even though space or the limit is
                        // exceeded, and the cached result is left unchanged.
                        return true;
                    }
                }

                CoreStaticMembers.ologger.LogToFile("No Purge required, file will be copied to hybrid repo");

                bLastCheckResult = true;
            }

            return true;
        }
        /// <summary>
        /// Sums the lengths of every file under the hybrid folder, recursing into subfolders. It
        /// returns 0 when hybrid backup is off or the folder is unset or missing. An exception from
        /// GetFiles is not caught here.
        /// </summary>
        private ulong GetHybridFolderSize()
        {
            Settings st = Settings.GetInstance();
            if (!st._Configurations.EnbaleHybridBackup || string.IsNullOrEmpty(st._Configurations.HybridBackupFolder))
                return 0;

            if (!Directory.Exists(st._Configurations.HybridBackupFolder))
                return 0;

            DirectoryInfo dir = new DirectoryInfo(st._Configurations.HybridBackupFolder);
            Int64 nTotalSize = 0;
            foreach (FileInfo fi in dir.GetFiles("*.*", SearchOption.AllDirectories))
                nTotalSize += fi.Length;

            return (ulong)nTotalSize;
        }
        /// <summary>
        /// Returns free bytes for the hybrid folder. A UNC path goes through
        /// Win32.GetFreeSpaceFromPath, and a local path uses the DriveInfo of its root. Each
        /// failure returns 0 and sets bLastCheckResult to false, which AllowFileHybridBackup then
        /// treats as a full drive. AllowFileHybridBackup checks that the folder is set before
        /// calling this.
        /// </summary>
        private ulong GetHybridDriveFreeSpace()
        {
            Settings st = Settings.GetInstance();
            string strRoot = Directory.GetDirectoryRoot(st._Configurations.HybridBackupFolder);
            if (string.IsNullOrEmpty(strRoot))
            {
                CoreStaticMembers.ologger.LogError("Could not determine hybrid drive root");
                bLastCheckResult = false;
                return 0;
            }

            DriveInfo driveInf = null;
            UInt64 ulFreeSpace = 0;
            //due to new architecture, test for UNC
            if (Win32.PathIsUNC(st._Configurations.HybridBackupFolder))
            {
                try
                {
                    ulFreeSpace = Win32.GetFreeSpaceFromPath(st._Configurations.HybridBackupFolder);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                    CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", strRoot, e.Message), e);
                    bLastCheckResult = false;
                    return 0;
                }
            }
            else
            {
                try
                {
                    driveInf = new DriveInfo(strRoot);
                    // TotalFreeSpace counts all free space on the volume, without per-user quotas,
                    // unlike AvailableFreeSpace.
                    ulFreeSpace = (ulong)driveInf.TotalFreeSpace;
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                    CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", strRoot, e.Message), e);
                    bLastCheckResult = false;
                    return 0;
                }
            }

            return ulFreeSpace;
        }

        /// <summary>
        /// Forces the DB manager to commit pending transactions, only when hybrid backup is enabled
        /// and a manager already exists. It never creates one and does not take DBLock.
        /// </summary>
        private void CheckCommitHybridTransactions()
        {
            Settings st = Settings.GetInstance();

            if (st._Configurations.EnbaleHybridBackup && _hybridDB != null)
                _hybridDB.ForceCommitTransactions(true);
        }
        #endregion
    }

     
}

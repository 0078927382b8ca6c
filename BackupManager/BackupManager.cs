/*
 * Holds the shared state of a backup engine (volatile run flags, timers, locks, online handler
 * slots, plugin settings) and wires its parts together. The constructor reads the cache-count
 * limit, hooks a BackgroundWorker and a FilesPopulator, loads backup settings and rename
 * exclusions, and attaches a VSS snapshot manager and a files reporter. When the populator reports
 * completion, the handler finds renamed and deleted items through the versioning manager and
 * passes them to the purge and rename starters. A timer handler builds a BackupStatus with a
 * protection level and next run time. CleanCacheFolders removes cache files that no .gsxml or
 * ._gsxml companion in any of the three cache folders refers to.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using DalvoniaSharedLib;
using Dalvonia.DataXMlHandler;
using System.IO;
using Dalvonia.Versioning;
using Dalvonia.CommonTypes;
using VSSManager;
using DalvoniaWatcher;
using System.Data;
using Dalvonia.Scheduler.WindowsTaskScheduler;
using Dalvonia.Reporting;
using Dalvonia.HybridBackup;
using Dalvonia.xDeltaManager;

namespace Dalvonia.BackupManager
{
	internal partial class BackupManager
	{
		#region Constants

		/// <summary>
		/// 5 * 1024 * 1024 = 5,242,880 bytes.
		/// </summary>
		private const long MinBlSize = 1024 * 1024 * 5;
		/// <summary>
		/// 1024 * 1024 = 1,048,576 bytes.
		/// </summary>
		private const int CopyBufferSize = 1024 * 1024;

		#endregion

		#region Members

		/// <summary>
		/// These flags start true and are volatile, so a write on one thread is seen by reads on
		/// other threads without a lock.
		/// </summary>
		private volatile bool bShouldStartOMForUpload = true;
		private volatile bool bShouldStartOMForCheckDeDup = true;
		private volatile bool bShouldStartOMForPurge = true;
		private volatile bool bShouldStartOMForRename = true;

		private BackupList m_backupList;

		private System.ComponentModel.BackgroundWorker BackgroundBackup = null;

		private FilesReport _filesReportManager;

		// The _xdeltaManager Instance will be created as many as needed
		private xdeltaManager _BlManager = new xdeltaManager();

        //RSync (2016-11-21)
        private Dalvonia.DeltaManagers.RSyncManager _rsManager = new Dalvonia.DeltaManagers.RSyncManager();

        /// <summary>
        /// The Settings singleton, captured once when the instance is created; the constructor and
        /// LoadRenameAutoExclude fetch the same instance again through GetInstance.
        /// </summary>
        private Settings oSettings = Settings.GetInstance();

		// The _m_searchDirectories Is A hashtable that Contains The search extension As the key and the search directory As the value.
		// This hash will store The extensions Of the files that the engin will Search For. Only those Extensions that grant the includede criteria 
		// Will be included.
		public Dictionary<string, SearchDir> m_searchDirectories;

		private int nConsumedFilesCount = 0;

		/// <summary>
		/// current upload speed
		/// </summary>
		private double dCurrentSpeed = 0;

		// The _sCompressiontype defains the compression type resulved while prasing the settings file.
		IBackupPlugin _ICompressorBackupPlugin;

		// Retrieved from the settings XML
		IBackupPlugin _IHashGeneratorPlugin;
		public bool bBackupManagerCompleted = false;


		//Checks from the Population Thread to decide whether to stop the Dedup Thread
		//The Dedup will check the flag before begining an iteration
		private volatile bool bDedupQueCompleteRecieved = false;

		//Object for recovery purposes
		// Contains all of the local version attributes
		private PreviousJobRecovery oRecoveryObject;

		private VSSSnapshotManager _VSSManager;
		private object VssInstanceLock = new object();

		private int nUploadedCountPerBackupRun = 0;
		private double dCalculatedUploadSpeed = 0;

		//Timers
		/// <summary>
		/// This timer manages global de-dup files in both hybrid and regular(online) mode
		/// This timer started when one of following conditions is true:
		/// 1. When a file finished uploading (in regular mode), or a file got de-dup fired (in hybrid mode)
		/// 2. When BM run starts (during population)
		/// </summary>
		private System.Timers.Timer oGlobalDeDupTimer;
		/// <summary>
		/// This timer manages Online Deletes of files in both hybrid and regular(online) mode
		/// </summary>
		private System.Timers.Timer oOnlineDeleteTimer;
		/// <summary>
		/// This timer manages Online Rename 
		/// </summary>
		private System.Timers.Timer oOnlineRenameTimer;
		/// <summary>
		/// This Timer will send the Backup manager Status, during backup run
		/// </summary>
		private System.Timers.Timer oSendUIStatus;


		public event CheckCacheDelegate CheckCache;

		private System.Timers.Timer CheckUploadArchiveTimer;

		private ManualResetEvent eventCahcelimitReached;
		private int nFirstTime;

		private bool bPopulatorEventSet;
		private long lBackupCacheSize;
		private int nBackupCacheFilesCount;
		private DataXMLHandler rulesHandler;
		public volatile bool bProcessingStarted;

		private DalvoniaSharedLib.ColdStorageValidator _ColdStorageVal;
		private Thread oUploadThread;
		private Thread _uploadArchiveThread;
		private Dalvonia.ContinueBackupManager.BackupDataArchiveManager _backupArchiveManager;

		public ManualResetEvent AbortHybridReIndexEvent;
		private bool _bHybridReIndexStarted;
		private long _totalReIndexCount;
		private long _totalReindexSize;
		private long _totalReindexSizeProcessed;
		private long _totalReindexCountProcessed;

		/// <summary>
		/// The initial count is 0, so any WaitOne blocks until something calls Release; releasing
		/// past the maximum of nMaxEntriesSize throws SemaphoreFullException.
		/// </summary>
		private Semaphore oDeDupTempLimitSemaphore = new Semaphore(0, nMaxEntriesSize);
		/// <summary>
		/// Default only; the constructor replaces it with AppConfig:MaxCacheCount when that value
		/// parses to a positive number.
		/// </summary>
		private long MaximumAllowedCacheCount = 10000;

		private readonly HybridFiltersManager _hybridFiltersManager = new HybridFiltersManager();
		private object extensionsLock = new object();
		private List<string> aForcedVSSExtensions = new List<string>();
		private List<string> aBLExtensions = new List<string>();
		private object timerLockObject = new object();
		private object _coldStorageLock = new object();
		private object ODeDupLockObject = new object();
		private Dictionary<string, SkippedItems> DicSkippedFiles = new Dictionary<string, SkippedItems>();
		private object DBLock = new object();
		private System.DateTime lastCheckTime = System.DateTime.MinValue;
		private bool bLastCheckResult = true;
		private object PurgeLock = new object();

		#endregion

		#region Properties
        /// <summary>
		/// Gets or sets the HashGenerator plugin settings.
		/// </summary>
		/// <value>The HashGenerator plugin settings.</value>
		public XmlDocument HashGeneratorPluginSettings
		{
			// Backed by xdoc_HashGeneratorPluginSettings; the property neither copies nor
			// validates the document.
			get { return xdoc_HashGeneratorPluginSettings; }
			set { xdoc_HashGeneratorPluginSettings = value; }
		}

		/// <summary>
		/// Gets or sets the compressor plugin settings.
		/// </summary>
		/// <value>The compressor plugin settings.</value>
		public XmlDocument CompressorPluginSettings
		{
			// Backed by xdoc_CompressorPluginSettings; the same document instance is returned that
			// was last set.
			get { return xdoc_CompressorPluginSettings; }
			set { xdoc_CompressorPluginSettings = value; }
		}

		/// <summary>
		/// Gets or sets the compressor backup plugin.
		/// </summary>
		/// <value>The compressor backup plugin.</value>
		public IBackupPlugin CompressorBackupPlugin
		{
			get { return _ICompressorBackupPlugin; }
			set { _ICompressorBackupPlugin = value; }
		}

		/// <summary>
		/// Gets or sets the hash generator backup plugin.
		/// </summary>
		/// <value>The hash generator backup plugin.</value>
		public IBackupPlugin HashGeneratorBackupPlugin
		{
			get { return _IHashGeneratorPlugin; }
			set { _IHashGeneratorPlugin = value; }
		}

		#endregion
		//Delegates


		public virtual event BackupManagerProgress BackupManagerProgressEvent;
		public virtual event BackupManagerComplete BackupManagerCompleteEvent;
		public virtual event BackupManagerErrorOcurred BackupManagerErrorOcurredEvent;
		public virtual event BackupManagerSendUIStatus BackupManagerSendUIStatusEvent;
		public virtual event BackupManagerUserFlagsUpdated BackupManagerBackupManagerUserFlagsUpdatedEvent;
		public virtual event DeletedFilesFromWebRecieved WebDeletedfilesRecievedEvent;
		public event ScannerCompleted MainScannerCompletedEvent;
		public event HybridReindexProgressDelegate HybridReindexProgressEvent;

		private bool bRunCheckDeDupNow = false;
		private double dTotalProgress = 0;

		private OnlineHandlerBase oUploadOnlineHandler = null;
		private OnlineHandlerBase oCheckDeDupOnlineHandler = null;
		private OnlineHandlerBase oPurgeOnlineHandler = null;
		private OnlineHandlerBase oRemoveOnlineHandler = null;
		private OnlineHandlerBase oThumbsUploadOnlineHandler = null;
		private OnlineHandlerBase oRenameOnlineHandler = null;

		XmlDocument xdoc_HashGeneratorPluginSettings;
		XmlDocument xdoc_CompressorPluginSettings;

		public volatile bool bPopulationFinished = false;
		public volatile bool bBackupManagerFinished = false;
		public volatile bool bBackupManagerPaused = false;
		public volatile bool bBackupManagerResumed = false;
		public volatile bool bBackupManagerAborted = false;
		public volatile bool bBackupManagerAbortedStatus = false;
		public volatile bool bBackupManagerSoftAbortedStatus = false;
		public volatile bool bScanningStarted = true;

		/// <summary>
		/// Starts unsignaled; after a Set it releases one waiter and resets itself.
		/// </summary>
		public readonly System.Threading.AutoResetEvent eventRunBackupNow = new System.Threading.AutoResetEvent(false);
		public bool bBackupManagerWaiting = true;
		public bool bRunBackupNow = false;

        public FilesPopulator oFilesPopulator;
		private Dalvonia.DataXMlHandler.DataXMLHandler oCurrentIncludeHandler = null;

		DalvoniaWatcher.DalvoniaWatcher oWatcher;

		//keep track of dates
		public System.DateTime dtiBackupStartTime;
		public System.DateTime dtiBackupFinishTime;

		public System.DateTime dtiNextBackupTime;
		public System.DateTime LastHandledIntervalTime = System.DateTime.MinValue;
		public double dSettingsInterval = 0;
		public object NextRunSync = new object();
		public bool IsFirstSchedule = true;

		// watcherchanges
		private System.Collections.Generic.List<Dalvonia.Versioning.DeletedFile> lstWatcherDeletedFiles = new System.Collections.Generic.List<Dalvonia.Versioning.DeletedFile>();
		private Dictionary<ulong, RenameObject> _lstWatcherRenamedFiles = new Dictionary<ulong, RenameObject>();
		/// <summary>
		/// Starts signaled, so threads waiting on it pass until it is Reset, which is how a pause
		/// holds them.
		/// </summary>
		public ManualResetEvent mrePauseEvent = new ManualResetEvent(true);
		public List<Scanner.GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<Scanner.GlobalRuleObj>();

		private List<string> _renameAutoExclude = new List<string>();

		/// <summary>
		/// new DateTime(0) is the same value as DateTime.MinValue.
		/// </summary>
		private System.DateTime dtiLastCacheCheckTime = new DateTime(0);

		#region Events Delegates





		#endregion

		#region public methods
		/// <summary>
		/// Finalizer, run on the garbage collector's finalizer thread: it stops the status timer,
		/// writes the pending backup list to disk so queued entries survive, disconnects the hybrid
		/// database and aborts the files reporter, each only if that member is still set.
		/// </summary>
		~BackupManager()
		{
			if (oSendUIStatus != null)
			{
				oSendUIStatus.Stop();
				oSendUIStatus = null;
			}
			if (m_backupList != null)
			{
				m_backupList.DumpToDisk();
				m_backupList = null;
			}
			if (_hybridDB != null)
				_hybridDB.DisconnectDB();

			if (_filesReportManager != null)
				_filesReportManager.AbortFilesReporter();
		}
		/// <summary>
		/// Reads the settings from the XML And initializes the _Dalvonia services And components.
		/// </summary>
		public BackupManager(Dalvonia.DataXMlHandler.DataXMLHandler currentIncludeHandler, BackupList BackupList)
		{
			if (BackgroundBackup != null)
			{
				try
				{
					BackgroundBackup.CancelAsync();
				}
				catch(Exception)
				{
				}
				try
				{
					BackgroundBackup.Dispose();
				}
				catch (Exception)
				{
				}
				try
				{
					BackgroundBackup = null;
				}
				catch (Exception)
				{
				}
			}

			try
			{
				// long.Parse throws on a missing or non-numeric value, and the catch then falls
				// back to 10000; a parsed value of 0 or below also falls back, so "0" and "abc"
				// both give 10000.
				MaximumAllowedCacheCount = long.Parse(Settings.GetInstance().GetValue("AppConfig:MaxCacheCount", Settings.SettingsType.CONFIGURATION));
				if (MaximumAllowedCacheCount <= 0)
				{
					MaximumAllowedCacheCount = 10000;
				}
			}

			catch (Exception)
			{
				MaximumAllowedCacheCount = 10000;
			}
			// Only the DoWork and RunWorkerCompleted handlers are attached here; creating the
			// worker does not start it, and IsBackupThreadRunning reports its IsBusy state.
			BackgroundBackup = new System.ComponentModel.BackgroundWorker();
			BackgroundBackup.DoWork += new System.ComponentModel.DoWorkEventHandler(OnBackupManager_DoWork);
			BackgroundBackup.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(OnBackupManager_Completed);
			

			oCurrentIncludeHandler = currentIncludeHandler;

			// The populator shares the caller's BackupList, and m_searchDirectories is assigned
			// the populator's dictionary by reference, so changes made through either name are
			// visible through the other.
			oFilesPopulator = new FilesPopulator(currentIncludeHandler, BackupList);
			m_searchDirectories = oFilesPopulator.dicSearchDirectories;
			
			// Subscribed during construction so that oFilesPopulator_PopulatorCompletedEvent is in
			// place before any population can finish.
			oFilesPopulator.PopulatorCompletedEvent += new FilesPopulator.PopulatorCompleted(oFilesPopulator_PopulatorCompletedEvent);

			m_backupList = BackupList;
			oRecoveryObject = new PreviousJobRecovery();

			// Settings are loaded before the rename exclusions and the rules handler are built,
			// and the rules handler is given the same backup list as the populator.
			this.vLoadBackupSettings();
			LoadRenameAutoExclude();
			rulesHandler = new DataXMLHandler(CoreStaticMembers.oSettings.PolicyXMLFilePath, m_backupList);

			// VSSSnapshotManager is a shared instance; attaching the core logger here affects
			// every user of that instance.
			_VSSManager = VSSSnapshotManager.GetInstance();
			_VSSManager.SetLog(CoreStaticMembers.ologger);

			_filesReportManager = new FilesReport();
			// The reporter calls back to ask for the pending count, answered from the backup list
			// by OnFilesReportRequestPendingCount.
			_filesReportManager._requestPendningCount += OnFilesReportRequestPendingCount;
		}
		/// <summary>
		/// Fills _renameAutoExclude from the configured XML. An empty configured path does nothing;
		/// a missing file is first generated from RenEx.xml in the root directory, and if that
		/// fails the error is logged and the list stays empty.
		/// </summary>
		private void LoadRenameAutoExclude()
		{
			var oSettings = Settings.GetInstance();
			if (!string.IsNullOrEmpty(oSettings._DalvoniaPaths.RenameAutoExclude))
			{
				if (!System.IO.File.Exists(oSettings._DalvoniaPaths.RenameAutoExclude))
				{
					try
					{
						var includeXml = new System.Xml.XmlDocument();
						// The root directory is joined by plain string concatenation, so it is
						// expected to end with a path separator.
						includeXml.Load(oSettings._DalvoniaPaths.RootDirectory + "RenEx.xml");
						var polic = new Policy();
						polic.GenerateAutoExcludeXML(includeXml, oSettings._DalvoniaPaths.RenameAutoExclude);
					}
					catch (Exception ke)
					{
						CoreStaticMembers.ologger.LogException("Failed to generate rename exclude XML");
						CoreStaticMembers.ologger.LogException("Exception: ", ke);
						return;
					}
				}
				var xmlExcludeFile = new XmlDocument();
				// This load is outside any try block, so a missing or malformed file here raises
				// an exception into the constructor.
				xmlExcludeFile.Load(oSettings._DalvoniaPaths.RenameAutoExclude);
				// Only Item elements directly under a Data root element are read; each non-empty
				// path attribute becomes one exclusion entry, and duplicates are kept.
				var nodes = xmlExcludeFile.SelectNodes("Data/Item");
				if (nodes != null)
				{
					foreach (XmlNode node in nodes)
					{
						if (node.Attributes == null) continue;
						var path = node.Attributes["path"].Value;
						if (!string.IsNullOrEmpty(path))
						{
							_renameAutoExclude.Add(path);
						}
					}
				}
			}
		}
		private void OnFilesReportRequestPendingCount()
		{
			// Reports the current number of entries in the backup list as the pending count.
			_filesReportManager.SetPendingCount(m_backupList.GetCount());
		}

		public void SendFailedFiles()
		{
			// Returns quietly when no reporter exists.
			if (_filesReportManager == null) return;
			_filesReportManager.SendFailedFiles();
		}

		public int GetBackupCountSoFar(bool ResetCount = true)
		{
			if (_filesReportManager == null) return 0;
			// Returns 0 without a reporter; otherwise ResetCount, true by default, is passed on to
			// GetBackedupCount.
			return _filesReportManager.GetBackedupCount(ResetCount);
		}


		public bool IsBackupThreadRunning()
		{
			// False when the worker has not been created.
			return BackgroundBackup != null ? BackgroundBackup.IsBusy : false;
		}

		/// <summary>
		/// Timer handler that builds a BackupStatus from the pending count, the number of cached
		/// database records, a protection level and the next run time, then raises
		/// BackupManagerSendUIStatusEvent.
		/// </summary>
		private void oSendUIStatus_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			//1
			int nPendingFilesCount = m_backupList.GetCount();

			//2
			int nTotalFileBackedUp = 0;
			// Locks the dictionary object itself, so the count is read consistently with other
			// code that locks the same dictionary.
			lock (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
			{
				nTotalFileBackedUp = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.Count;
			}

			//3
			DalvoniaSharedLib.ProtectionLevel enumCurrentPLevel = DalvoniaSharedLib.ProtectionLevel.HIGH;
			// With no pending files the level is HIGH; otherwise it follows the share of pending
			// files among backed-up plus pending.
			if (nPendingFilesCount > 0)
			{
				//calculate the protection level
				int nDataSetRowsCount = nTotalFileBackedUp + nPendingFilesCount;
				// Example: 10 pending and 90 backed up give 10 / 100 * 100 = 10%, which is MEDIUM;
				// exactly 5% is HIGH because the first test wins; 60% is LOW. The divisor is at
				// least 1 here since pending is above zero.
				double dOutOfSyncPrecentage = ((double)nPendingFilesCount / nDataSetRowsCount) * 100;
				if (dOutOfSyncPrecentage <= 5)
					enumCurrentPLevel = DalvoniaSharedLib.ProtectionLevel.HIGH;
				else if (dOutOfSyncPrecentage >= 5 && dOutOfSyncPrecentage <= 50)
					enumCurrentPLevel = DalvoniaSharedLib.ProtectionLevel.MEDIUM;
				else
					enumCurrentPLevel = DalvoniaSharedLib.ProtectionLevel.LOW;
			}
			else
			{
				enumCurrentPLevel = DalvoniaSharedLib.ProtectionLevel.HIGH;
			}


			//5
			if (dtiNextBackupTime < System.DateTime.Now)
			{
                if (oSettings._Configurations.EnableBackupInterval)
                {
                    lock (NextRunSync)
                    {
                        bool bSetNextBackupTime = true;

                        // When the run has finished, soft-aborted, or this is the first schedule,
                        // an overdue time is left unchanged until LastHandledIntervalTime has been
                        // set equal to it.
                        if (bBackupManagerFinished || IsFirstSchedule || bBackupManagerSoftAbortedStatus)
                        {
                            if (this.LastHandledIntervalTime != this.dtiNextBackupTime)
                            {
                                bSetNextBackupTime = false;
                            }
                        }

                        if (bSetNextBackupTime)
                        {
                            // Example: with a 3,600,000 ms interval, a finish at 10:00 and the
                            // clock at 12:30, 11:00 is already past, so the next run becomes
                            // 13:30.
                            dtiNextBackupTime = dtiBackupFinishTime.AddMilliseconds(dSettingsInterval);

                            if (DateTime.Now > this.dtiNextBackupTime)
                            {
                                this.dtiNextBackupTime = DateTime.Now.AddMilliseconds(this.dSettingsInterval);
                            }
                        }
                    }
                }
                else
                    dtiNextBackupTime = StartBackupInstance.dtiGetWindowsSchedulerNextRun();
			
			}

			//6
            BackupStatus backupStatus = new BackupStatus();
			backupStatus.bPendingCountLimitReached = m_backupList.bBackupListLimitReached;
			// Once the list limit is reached, nMaxEntriesSize is reported instead of the live
			// count.
			backupStatus.nPendingFilesCount = (m_backupList.bBackupListLimitReached ? m_backupList.nMaxEntriesSize : nPendingFilesCount) ; //nMaxEntriesSize= Cache Size
			backupStatus.enumCurrentPLevel = enumCurrentPLevel; //PLevel High/Medium/Low
			backupStatus.dtiNextBackupRun = dtiNextBackupTime; // There is a check before saving dtiNextBackupTime
			backupStatus.dtiLastBackupRun = dtiBackupFinishTime;
			backupStatus.nTotalFileBackedUp = nTotalFileBackedUp;
			backupStatus.dSpeedinBytes = dCalculatedUploadSpeed;


			// Raised without a null check, so a subscriber must be attached before this timer
			// fires.
			BackupManagerSendUIStatusEvent(backupStatus);
        }

		
		/// <summary>
		/// Runs when the populator finishes. The scanning flags are updated and
		/// MainScannerCompletedEvent is raised before the abort check, so listeners hear of scanner
		/// completion even on an abort.
		/// </summary>
		public void oFilesPopulator_PopulatorCompletedEvent(int nPopulationCount)
		{
			this.bScanningStarted = false;
			this.bPopulationFinished = true;

			MainScannerCompletedEvent();

			if (bBackupManagerAborted)
			{
				return;
			}

            // An empty population raises completion and marks the run finished, but rename and
            // delete handling below still runs.
            if (nPopulationCount == 0)
            {
                BackupManagerCompleteEvent();
                this.bBackupManagerFinished = true;
            }
            // Without a versioning manager no rename or delete handling is possible, so the
            // handler stops here.
            if (CoreStaticMembers.oVersioningManager == null)
                return;

            List<DeletedFile> alstDeletedFiles = CoreStaticMembers.oVersioningManager.GetDeletedItems();

            var renamedFilesDetector = new RenamedFilesDetector();
            List<RenamedPath> vRenamdeFiles = null;
            List<RenamedPath> vrefinedRenamedFilesQueue = null;
            try
            {
                // Detects renames by comparing the deleted items with the backup list; on an
                // exception the failure is logged and rename handling is skipped, while the
                // finally block clears the deleted list either way.
                vRenamdeFiles = renamedFilesDetector.lstGetRenamedFilesList(alstDeletedFiles, m_backupList);
            }
            catch (Exception vException)
            {
				CoreStaticMembers.ologger.LogToFile(
					"**************** Renamed Files Exception ( lstGetRenamedFilesList)   **************** ::: " +
					vException.Message);
                vRenamdeFiles = null;
            }
            finally
            {
                alstDeletedFiles.Clear();
                alstDeletedFiles = null;
            }

            if (vRenamdeFiles != null)
            {
                // Renames are applied to the versioning records first, then vDetectRenamedFolder
                // refines the list by folder, and only that refined list is logged and passed on.
                CoreStaticMembers.oVersioningManager.HandleRenamedItems(vRenamdeFiles);

                vrefinedRenamedFilesQueue = renamedFilesDetector.vDetectRenamedFolder(vRenamdeFiles);
                if (vrefinedRenamedFilesQueue != null)
                {
                    foreach (var renamedPath in vrefinedRenamedFilesQueue)
                    {
                        CoreStaticMembers.ologger.LogToFile(" -----------------------   REFINED RENAMED LIST WHILE SCANNING -------------------------------------------");
                        CoreStaticMembers.ologger.LogToFile(renamedPath.sNewFilePath + " ---> " + renamedPath.sOldFilePath);
                        CoreStaticMembers.ologger.LogToFile(" -----------------------   REFINED RENAMED LIST WHILE SCANNING -------------------------------------------");
                    }
                    CoreStaticMembers.ologger.LogToFile(
                        "**************** Renamed Files   **************** ::: " + vrefinedRenamedFilesQueue.Count);
                }
            }
            #region Handle DeletedItems

            // Deleted items are handled after renames; the result is passed to
            // vStartOnlineManagerPurgeThread even when it is null.
            var vAlstDeletedFiles = CoreStaticMembers.oVersioningManager.HandleDeletedItems();

            if (vAlstDeletedFiles != null)
            {
                CoreStaticMembers.ologger.LogToFile(
                "**************** Deleted Files   **************** ::: " + vAlstDeletedFiles.Count);

            }

            vStartOnlineManagerPurgeThread(vAlstDeletedFiles);
            // The rename starter is called only when folder refinement produced a list.
            if (vrefinedRenamedFilesQueue != null)
                vStartOnlineManagerRenameThread(vrefinedRenamedFilesQueue);
            #endregion

        }

		/// <summary>
		/// Remove cache from Cache folders if there is no corresponding file in Database.
		/// </summary>
		public void CleanCacheFolders()
		{
			// Gathers every file without a .gsxml or ._gsxml extension from the three cache
			// folders, then deletes each one that has no companion named after it in any of the
			// folders.
			DirectoryInfo backupCacheDir = new DirectoryInfo(oSettings._DalvoniaPaths.BackupCacheDirectory);
			DirectoryInfo dedupCacheDir =
				new DirectoryInfo(oSettings._DalvoniaPaths.DeDupTempFolderPath);
			DirectoryInfo thumbsCacheDir =
				new DirectoryInfo(oSettings._DalvoniaPaths.ThumbsCacheFolderPath);

			List<string> removeableCacheFiles = new List<string>();
			if (backupCacheDir.Exists)
			{
				//*.gsxml
				foreach (FileInfo file in backupCacheDir.GetFiles("*.*"))
				{
					// The compare ignores case, and FileInfo.Extension includes the leading dot,
					// so ".GSXML" also counts as a companion file and is kept.
					if (string.Compare(file.Extension, ".gsxml", true) != 0
						&& string.Compare(file.Extension, "._gsxml", true) != 0)
					{
						removeableCacheFiles.Add(file.FullName);
					}
				}
			}
			if (dedupCacheDir.Exists)
			{
				//*.gsxml
				foreach (FileInfo file in dedupCacheDir.GetFiles("*.*"))
				{
					if (string.Compare(file.Extension, ".gsxml", true) != 0
						&& string.Compare(file.Extension, "._gsxml", true) != 0)
					{
						removeableCacheFiles.Add(file.FullName);
					}
				}
			}
			if (thumbsCacheDir.Exists)
			{
				//*.gsxml
				foreach (FileInfo file in thumbsCacheDir.GetFiles("*.*"))
				{
					if (string.Compare(file.Extension, ".gsxml", true) != 0
						&& string.Compare(file.Extension, "._gsxml", true) != 0)
					{
						removeableCacheFiles.Add(file.FullName);
					}
				}
			}


			foreach (string file in removeableCacheFiles)
			{
				try
				{
					string fileName = Path.GetFileName(file);
					if (fileName != null)
					{
						// Companions are the full file name plus ".gsxml" or "._gsxml"; for
						// example, "abc.dat" in the dedup folder is kept if backup cache holds
						// "abc.dat.gsxml".
						string curCacheFile = Path.Combine(backupCacheDir.FullName, fileName) + ".gsxml";
						string curCacheFile2 = Path.Combine(backupCacheDir.FullName, fileName) + "._gsxml";
						string DCurCacheFile = Path.Combine(dedupCacheDir.FullName, fileName) + ".gsxml";
						string DCurCacheFile2 = Path.Combine(dedupCacheDir.FullName, fileName) + "._gsxml";
						string TCurCacheFile = Path.Combine(thumbsCacheDir.FullName, fileName) + ".gsxml";
						string TCurCacheFile2 = Path.Combine(thumbsCacheDir.FullName, fileName) + "._gsxml";

						// A companion found in any of the three folders keeps the file, even when
						// it sits in a different folder.
						if (File.Exists(curCacheFile) || File.Exists(curCacheFile2) ||
							File.Exists(DCurCacheFile) || File.Exists(DCurCacheFile2) ||
							File.Exists(TCurCacheFile) || File.Exists(TCurCacheFile2))
						{
							continue;
						}
						File.Delete(file);
					}
				}
				catch (Exception ke)
				{
					// Failures are logged per file and the loop moves on, so one locked file does
					// not stop the cleanup of the rest.
					CoreStaticMembers.ologger.LogException(ke.Message);
				}
			}
		}

		#endregion
	}
}

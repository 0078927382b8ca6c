/*
 * Runs the backup engine from a console: it checks the data folder argument, loads the settings
 * and shared services, builds the engine with its two plugins, starts it and its scheduler, then
 * reads text commands from standard input. Startup order matters: the static members must be
 * filled before anything logs or reads settings, and the console printer is subscribed before
 * Start so that early events are printed too. Each command line maps to one public call on the
 * engine, and quit waits for the worker thread to end before exiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using Dalvonia.Scheduler;
using Dalvonia.Versioning;
using DalvoniaSharedLib;
using GenieLog;

namespace Dalvonia
{
	/// <summary>
	/// The start: Dalvonia.exe &lt;data folder&gt; [none|continue|reset]. It stands in for the
	/// Windows service and its UI, the hosts that create and drive the engine.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			// Exit code 1 covers both a missing argument and a folder that doesn't exist.
			if (args.Length < 1 || !Directory.Exists(args[0]))
			{
				Console.WriteLine("usage: Dalvonia.exe <data folder> [none|continue|reset]");
				return 1;
			}
			ScanType enumScanType = ScanType.None;
			if (args.Length > 1)
			{
				// Case is ignored, so "Continue" or "RESET" parse too; a word that is no ScanType
				// member throws and ends the program.
				enumScanType = (ScanType)Enum.Parse(typeof(ScanType), args[1], true);
			}

			vInitStaticMembers(args[0]);
			BackupManager.BackupManager oBackupManager = oCreateBackupManager();
			vSubscribePrinter(oBackupManager);
			oBackupManager.vResetCompressorBackupDestination(Settings.GetInstance()._DalvoniaCESConfig.CESEnabled);
			oBackupManager.Start(enumScanType);
			// The scheduler thread first waits on eventBackupInitilaized, so the first scheduled
			// run comes only after the worker signals it is ready.
			BackupScheduler.vStartScheduler(oBackupManager);
			// This blocks until quit or the end of input; when the input ends, Main returns 0
			// without calling Stop.
			vReadCommands(oBackupManager, Console.In);
			return 0;
		}

		#region Start

		/// <summary>
		/// Loads the data folder's Settings.xml and fills CoreStaticMembers.
		/// </summary>
		internal static void vInitStaticMembers(string sDataFolder)
		{
			Settings oSettings = Settings.Load(sDataFolder);
			CoreStaticMembers.oSettings = oSettings;
			// The log path comes from the loaded settings, so nothing can log before this line.
			CoreStaticMembers.ologger = new Logger(oSettings.sLogFilePath);
			CoreStaticMembers.ologger.LogToFile("Settings loaded from " + oSettings.sSettingsFilePath);
			CoreStaticMembers.oVersioningManager = new VersioningManager();
			CoreStaticMembers.oIconOverlayhandler = new IconOverlayHandler();
			CoreStaticMembers.oCSHandler = new CSHandler();
		}

		/// <summary>
		/// The engine over the include list, with its two plugins and their settings documents.
		/// </summary>
		internal static BackupManager.BackupManager oCreateBackupManager()
		{
			Settings oSettings = Settings.GetInstance();
			BackupList oBackupList = new BackupList();
			DataXMLHandler oIncludeHandler = new DataXMLHandler(oSettings.DataXMLFilePath, oBackupList);
			BackupManager.BackupManager oBackupManager = new BackupManager.BackupManager(oIncludeHandler, oBackupList);
			oBackupManager.HashGeneratorPluginSettings = xdocLoadPluginSettings("HashGeneratorSettings.xml");
			oBackupManager.CompressorPluginSettings = xdocLoadPluginSettings("CompressorSettings.xml");
			oBackupManager.HashGeneratorBackupPlugin = new FilesHashGenerator();
			oBackupManager.CompressorBackupPlugin = new FilesCompressor();
			// Minutes become milliseconds, e.g. 15 minutes gives 15 * 60 * 1000 = 900000.
			oBackupManager.dSettingsInterval = oSettings._Configurations.BackupIntervalMinutes * 60 * 1000;
			return oBackupManager;
		}

		/// <summary>
		/// A plugin's settings document, given the encryption password of the settings (and its
		/// MD5, the suffix of encrypted content hashes) as the host would.
		/// </summary>
		private static XmlDocument xdocLoadPluginSettings(string sFileName)
		{
			XmlDocument xdoc = new XmlDocument();
			// The file is read from the data folder on each call, so each plugin gets its own
			// document; a missing file or a missing node below throws.
			xdoc.Load(Path.Combine(Settings.GetInstance().sDataFolder, sFileName));
			string sPassword = Settings.GetInstance()._OnlineSettings.EncryptionPassword;
			// Only a null password gives "False"; an empty password still gives "True".
			xdoc.SelectSingleNode("Root/Settings/IsEncrypted").InnerText = (sPassword == null) ? "False" : "True";
			xdoc.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText = sPassword ?? string.Empty;
			HashGenerator oHash = new HashGenerator(MD5.Create());
			oHash.byteArrComputeHash(new MemoryStream(Encoding.UTF8.GetBytes(sPassword ?? string.Empty)));
			xdoc.SelectSingleNode("Root/Settings/HasedEncryptionPassWord").InnerText = (sPassword == null) ? string.Empty : oHash.ToString().ToUpper();
			return xdoc;
		}

		/// <summary>
		/// Prints every event of the engine on the console and in the log.
		/// </summary>
		private static void vSubscribePrinter(BackupManager.BackupManager oBackupManager)
		{
			// The percentage is rounded to a whole number, e.g. 42.6 prints as "43".
			oBackupManager.BackupManagerProgressEvent += delegate (BackupProgressInfo info) { vPrint("progress " + info.enumProgressState + " " + info.sFullFileName + " " + info.dFileProgressPercentage.ToString("0") + "%"); };
			oBackupManager.BackupManagerSendUIStatusEvent += delegate (BackupStatus status) { vPrint("status pending=" + status.nPendingFilesCount + " backedup=" + status.nTotalFileBackedUp + " level=" + status.enumCurrentPLevel + " next=" + status.dtiNextBackupRun); };
			oBackupManager.BackupManagerErrorOcurredEvent += delegate (DalvoniaErrorCodes code, string sMessage) { vPrint("error " + code + " " + sMessage); };
			oBackupManager.BackupManagerCompleteEvent += delegate () { vPrint("completed"); };
			oBackupManager.MainScannerCompletedEvent += delegate () { vPrint("scanner completed"); };
			oBackupManager.WebDeletedfilesRecievedEvent += delegate (List<string> lstFiles) { vPrint("deleted on the web: " + string.Join(", ", lstFiles)); };
			oBackupManager.BackupManagerBackupManagerUserFlagsUpdatedEvent += delegate (int nFlags) { vPrint("user flags " + nFlags); };
			oBackupManager.CheckCache += delegate () { vPrint("cache check"); };
			oBackupManager.HybridReindexProgressEvent += delegate (int nPercentage, long lCount, long lSize) { vPrint("hybrid re-index " + nPercentage + "% files=" + lCount + " bytes=" + lSize); };
		}

		private static void vPrint(string sLine)
		{
			Console.WriteLine(sLine);
			// The ologger field is only set by vInitStaticMembers, so events need it to have run
			// first.
			CoreStaticMembers.ologger.LogToFile("[event] " + sLine);
		}

		#endregion

		#region Commands

		/// <summary>
		/// One word a line, each calling one public member of the engine, until quit or the end of
		/// the input.
		/// </summary>
		internal static void vReadCommands(BackupManager.BackupManager oBackupManager, TextReader input)
		{
			string sLine;
			while ((sLine = input.ReadLine()) != null)
			{
				// Trimming and lowering let " RUN " work, and a blank line falls to the empty case
				// and is ignored.
				switch (sLine.Trim().ToLower())
				{
					case "run":
						// Only the event is set here; the scheduler's vRunNow also sets
						// bRunBackupNow to true before setting it.
						oBackupManager.eventRunBackupNow.Set();
						break;
					case "stop":
						oBackupManager.Stop(true, false);
						break;
					case "resume":
						oBackupManager.Resume(false, false);
						break;
					case "reindex":
						// Re-indexing runs on its own background thread so this loop keeps reading
						// and abortreindex can reach it; as a background thread it does not keep
						// the process alive.
						new Thread(oBackupManager.StartHybridReIndex) { IsBackground = true }.Start();
						break;
					case "abortreindex":
						oBackupManager.AbortHybridReIndexing();
						break;
					case "verify":
						oBackupManager.VerifyBlockLevelFilesStorage();
						break;
					case "clean":
						oBackupManager.CleanCacheFolders();
						break;
					case "failed":
						oBackupManager.SendFailedFiles();
						break;
					case "count":
						Console.WriteLine("backed up so far: " + oBackupManager.GetBackupCountSoFar(false));
						break;
					case "quit":
						oBackupManager.Stop(true, false);
						// The woken worker dumps the backup list before it ends: exit only then.
						while (oBackupManager.IsBackupThreadRunning())
						{
							// Polls every 100 ms; if the worker never ends, quit never returns.
							Thread.Sleep(100);
						}
						Environment.Exit(0);
						break;
					case "":
						break;
					default:
						// Any unknown word prints the command list and the loop goes on reading.
						Console.WriteLine("commands: run stop resume reindex abortreindex verify clean failed count quit");
						break;
				}
			}
		}

		#endregion
	}
}

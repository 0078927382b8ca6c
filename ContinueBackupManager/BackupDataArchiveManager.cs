/*
 * Builds a zip of the data folder's XML files and the job folder in the temp folder, writes an
 * upload descriptor next to it, and sends it through an Upload handler that returns only when the
 * OM is done. The completion callback sets bArchiveUploaded when the storage reports the archive
 * path with a success code, and only then is the upload date saved. sArchivePath links the three
 * steps, so ArchiveBackupData must set it before vWriteDescriptor and the callbacks read it.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using DalvoniaSharedLib;
using GenieLog;
using Ionic.Zip;

namespace Dalvonia.ContinueBackupManager
{
	/// <summary>
	/// Uploads an archive of the data folder's settings (its XML documents) and records (the job
	/// folder) to the storage.
	/// </summary>
	public class BackupDataArchiveManager
	{
		#region Members

		private Settings oSettings;
		private string sArchivePath;
		private bool bArchiveUploaded;

		#endregion

		public BackupDataArchiveManager()
		{
			oSettings = Settings.GetInstance();
		}

		/// <summary>
		/// Zips the settings and records into the temp folder with a descriptor marked
		/// IsDalvoniaDataArchive, sends it with an Upload handler and, when the storage took it,
		/// saves archiveConfig.lastArchiveUploadDate.
		/// </summary>
		public void ArchiveBackupData()
		{
			try
			{
				// The timestamp runs to the second, so archives from different runs get distinct
				// names.
				sArchivePath = Path.Combine(oSettings.TempFolderPath, "DalvoniaDataArchive_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip");
				using (ZipFile zipArchive = new ZipFile())
				{
					foreach (string sSettingsFile in Directory.GetFiles(oSettings.sDataFolder, "*.xml"))
					{
						// An empty directory path puts each settings file at the zip root.
						zipArchive.AddFile(sSettingsFile, string.Empty);
					}
					zipArchive.AddDirectory(oSettings._DalvoniaPaths.JobFolder, "Job");
					zipArchive.Save(sArchivePath);
				}
				// This runs after the zip is saved and closed, because the descriptor records the
				// file's length.
				vWriteDescriptor();

				// An empty folder sends UploadTemp for the temp folder, with Thumbs False and
				// Archive True.
				Upload oArchiveUpload = new Upload(false, true, string.Empty);
				oArchiveUpload.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oArchiveUpload_UploadFilesCompleteEvent);
				oArchiveUpload.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oArchiveUpload_OnlineHandlerErrorEvent);
				oArchiveUpload.vSendOnlineHandlerRequest(new MachineInfo());

				// The request has returned by now, so any completion callback has already run.
				if (bArchiveUploaded)
				{
					oSettings.archiveConfig.lastArchiveUploadDate = DateTime.Now;
					oSettings.SaveArchiveConfig();
					CoreStaticMembers.ologger.LogToFile("Backup data archive uploaded ::: " + sArchivePath);
				}
			}
			catch (Exception ex)
			{
				// Any failure, whether zipping or uploading, is only logged, and the last upload
				// date then stays unchanged.
				CoreStaticMembers.ologger.LogException("Failed to archive the backup data", ex);
			}
		}

		private void vWriteDescriptor()
		{
			XmlDocument xmlDoc = new XmlDocument();
			XmlElement xeMainElement = (XmlElement)xmlDoc.AppendChild(xmlDoc.CreateElement("OnlineApi")).AppendChild(xmlDoc.CreateElement("GSXml"));
			xeMainElement.AppendChild(xmlDoc.CreateElement("SourcePath")).InnerText = sArchivePath;
			xeMainElement.AppendChild(xmlDoc.CreateElement("DestinationPath")).InnerText = "DalvoniaDataArchive/" + Path.GetFileName(sArchivePath);
			xeMainElement.AppendChild(xmlDoc.CreateElement("UploadSize")).InnerText = new FileInfo(sArchivePath).Length.ToString();
			xeMainElement.AppendChild(xmlDoc.CreateElement("DisableMerge")).InnerText = "True";
			xeMainElement.AppendChild(xmlDoc.CreateElement("IsDalvoniaDataArchive")).InnerText = "True";
			xeMainElement.AppendChild(xmlDoc.CreateElement("CallbackPath")).InnerText = sArchivePath;
			Settings.SaveXml(xmlDoc, sArchivePath + ".gsxml");
		}

		private void oArchiveUpload_UploadFilesCompleteEvent(UploadedFileInfo[] arrFiles, DalvoniaErrorCodes[] errorCodes)
		{
			for (int i = 0; i < arrFiles.Length; i++)
			{
				// The reported name is the Base64 of the UTF-8 path, and other temp-folder uploads
				// in the same batch fail this match.
				if (errorCodes[i] == DalvoniaErrorCodes.SUCCESS && Encoding.UTF8.GetString(Convert.FromBase64String(arrFiles[i].sFileName)) == sArchivePath)
				{
					bArchiveUploaded = true;
				}
			}
		}

		private void oArchiveUpload_OnlineHandlerErrorEvent(DalvoniaErrorCodes errorCode, string sErrorMessage)
		{
			CoreStaticMembers.ologger.LogToFile("Backup data archive upload failed ::: " + errorCode + " " + sErrorMessage, LogActionStatus.FAILURE, LogActionType.Error);
		}
	}
}

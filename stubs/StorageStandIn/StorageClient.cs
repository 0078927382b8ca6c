// Stand-in for the online storage service and its client plugin (no storage service here): keeps
// the uploaded content in the folder Online:StorageFolder of Settings.xml names, at each file's
// destination path, with an index (.index.xml) by content hash; the account file Account.xml
// holds the user flags.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Dalvonia;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using DalvoniaSharedLib;
using GenieLog;
using Timeline.Online;

namespace StorageStandIn
{
	public class StorageClient : Timeline.Online.OnlineHandlerBase
	{
		#region Members

		// One lock for all clients: the OM creates one per request, and requests run on several
		// threads over the same index.
		private static readonly object oIndexLock = new object();
		private string sStorageFolder;
		private string sIndexPath;
		private string sAccountPath;
		private Logger ologger;

		#endregion

		public StorageClient(LogSettings logSettings) : base(logSettings)
		{
			Settings oSettings = Settings.GetInstance();
			sStorageFolder = Path.GetFullPath(Path.Combine(oSettings.sDataFolder, oSettings._OnlineSettings.StorageFolder));
			sIndexPath = Path.Combine(sStorageFolder, ".index.xml");
			sAccountPath = Path.Combine(sStorageFolder, "Account.xml");
			ologger = logSettings.LoggingEnabled ? new Logger(logSettings.FilePath) : CoreStaticMembers.ologger;
		}

		#region Calls

		public override DalvoniaErrorCodes IsContentHeld(OnlineFile ofFile, out bool bHeld, out string sFileID)
		{
			bool bFound = false;
			string sID = Guid.NewGuid().ToString("N");
			DalvoniaErrorCodes errorCode = eRun("IsContentHeld " + ofFile.FileHash, delegate (XmlDocument docIndex)
			{
				if (string.IsNullOrEmpty(ofFile.FileHash))
				{
					return;
				}
				foreach (XmlElement xeFile in docIndex.SelectNodes("Index/File[@Hash=" + Settings.XPathLiteral(ofFile.FileHash) + "]"))
				{
					string sHeldPath = sStoragePath(xeFile.GetAttribute("Destination"));
					if (File.Exists(sHeldPath))
					{
						// The content is linked to the new destination on the storage side; when the
						// held file is the destination, it is already there.
						sID = xeFile.GetAttribute("ID");
						vStore(docIndex, ofFile, sID, delegate (string sTarget)
						{
							if (sTarget != sHeldPath)
							{
								File.Copy(sHeldPath, sTarget, true);
							}
						});
						bFound = true;
						return;
					}
				}
			});
			bHeld = bFound;
			sFileID = sID;
			return errorCode;
		}

		public override DalvoniaErrorCodes UploadFile(string sLocalPath, OnlineFile ofFile)
		{
			return eRun("UploadFile " + sLocalPath, delegate (XmlDocument docIndex)
			{
				vStore(docIndex, ofFile, Guid.NewGuid().ToString("N"), delegate (string sTarget) { File.Copy(sLocalPath, sTarget, true); });
			});
		}

		/// <summary>
		/// Unpacks the bundle: each entry is stored as the file whose CallBackPath less colons
		/// names it.
		/// </summary>
		public override DalvoniaErrorCodes UploadBundle(string sZipPath, List<OnlineFile> lstFiles)
		{
			return eRun("UploadBundle " + sZipPath, delegate (XmlDocument docIndex)
			{
				using (ZipArchive zaBundle = new ZipArchive(File.OpenRead(sZipPath), ZipArchiveMode.Read))
				{
					foreach (ZipArchiveEntry zeEntry in zaBundle.Entries)
					{
						// The zip library keeps entry names without a leading separator.
						OnlineFile ofFile = lstFiles.Find(f => sEntryName(f.CallBackPath.Replace(":", string.Empty)) == sEntryName(zeEntry.FullName));
						vStore(docIndex, ofFile, Guid.NewGuid().ToString("N"), delegate (string sTarget)
						{
							using (Stream stEntry = zeEntry.Open())
							using (FileStream fsTarget = File.Create(sTarget))
							{
								stEntry.CopyTo(fsTarget);
							}
						});
					}
				}
			});
		}

		public override DalvoniaErrorCodes DeleteFile(string sPath, string sPathHash)
		{
			return eRun("DeleteFile " + sPath + " " + sPathHash, delegate (XmlDocument docIndex)
			{
				foreach (XmlElement xeFile in docIndex.SelectNodes("Index/File"))
				{
					if (string.IsNullOrEmpty(sPath) ? bIsUnderPathHash(xeFile.GetAttribute("Path"), sPathHash) : xeFile.GetAttribute("Path") == sPath)
					{
						File.Delete(sStoragePath(xeFile.GetAttribute("Destination")));
						xeFile.ParentNode.RemoveChild(xeFile);
					}
				}
			});
		}

		public override DalvoniaErrorCodes RenameFile(string sOldPath, string sNewPath)
		{
			// A folder may come with its trailing separator.
			sOldPath = sOldPath.TrimEnd('/', '\\');
			sNewPath = sNewPath.TrimEnd('/', '\\');
			return eRun("RenameFile " + sOldPath + " " + sNewPath, delegate (XmlDocument docIndex)
			{
				foreach (XmlElement xeFile in docIndex.SelectNodes("Index/File"))
				{
					string sPath = xeFile.GetAttribute("Path");
					if (sPath == sOldPath || sPath.StartsWith(sOldPath + "/") || sPath.StartsWith(sOldPath + "\\"))
					{
						string sRenamedPath = sNewPath + sPath.Substring(sOldPath.Length);
						// A delta or thumbnail stored beside the file keeps its suffix (".zxd").
						string sOldName = sEntryName(sPath.Replace(":", string.Empty));
						string sOldDestination = xeFile.GetAttribute("Destination");
						string sDestination = sEntryName(sRenamedPath.Replace(":", string.Empty))
							+ (sOldDestination.StartsWith(sOldName) ? sOldDestination.Substring(sOldName.Length) : string.Empty);
						string sTarget = sStoragePath(sDestination);
						Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
						// What stood at the new name goes, with its index entry.
						foreach (XmlNode xnOld in docIndex.SelectNodes("Index/File[@Destination=" + Settings.XPathLiteral(sDestination) + "]"))
						{
							xnOld.ParentNode.RemoveChild(xnOld);
						}
						File.Delete(sTarget);
						File.Move(sStoragePath(sOldDestination), sTarget);
						xeFile.SetAttribute("Path", sRenamedPath);
						xeFile.SetAttribute("Destination", sDestination);
					}
				}
			});
		}

		/// <summary>
		/// Files removed from the storage folder by hand: reported once, then dropped from the
		/// index.
		/// </summary>
		public override DalvoniaErrorCodes GetWebDeletedFiles(List<string> lstDeletedFiles)
		{
			return eRun("GetWebDeletedFiles", delegate (XmlDocument docIndex)
			{
				foreach (XmlElement xeFile in docIndex.SelectNodes("Index/File"))
				{
					if (!File.Exists(sStoragePath(xeFile.GetAttribute("Destination"))))
					{
						lstDeletedFiles.Add("/" + xeFile.GetAttribute("Destination").TrimStart('/'));
						xeFile.ParentNode.RemoveChild(xeFile);
					}
				}
			});
		}

		/// <summary>
		/// Account/UserFlags of the account file; changed when it differs from the value reported
		/// last.
		/// </summary>
		public override DalvoniaErrorCodes GetUserFlags(out int nFlags, out bool bChanged)
		{
			int nAccountFlags = 0;
			bool bFlagsChanged = false;
			DalvoniaErrorCodes errorCode = eRun("GetUserFlags", delegate (XmlDocument docIndex)
			{
				if (!File.Exists(sAccountPath))
				{
					return;
				}
				XmlDocument docAccount = new XmlDocument();
				docAccount.Load(sAccountPath);
				nAccountFlags = Convert.ToInt32(docAccount.SelectSingleNode("Account/UserFlags").InnerText.Trim());
				bFlagsChanged = docIndex.DocumentElement.GetAttribute("ReportedFlags") != nAccountFlags.ToString();
				docIndex.DocumentElement.SetAttribute("ReportedFlags", nAccountFlags.ToString());
			});
			nFlags = nAccountFlags;
			bChanged = bFlagsChanged;
			return errorCode;
		}

		#endregion

		#region Storage

		/// <summary>
		/// Runs one call over the index under the lock and saves the index. Any failure of the
		/// storage folder is answered as a lost connection to the storage.
		/// </summary>
		private DalvoniaErrorCodes eRun(string sCall, Action<XmlDocument> aCall)
		{
			if (bIsAborted)
			{
				return DalvoniaErrorCodes.Failure;
			}
			lock (oIndexLock)
			{
				try
				{
					Directory.CreateDirectory(sStorageFolder);
					XmlDocument docIndex = new XmlDocument();
					if (File.Exists(sIndexPath))
					{
						docIndex.Load(sIndexPath);
					}
					else
					{
						docIndex.AppendChild(docIndex.CreateElement("Index"));
					}
					aCall(docIndex);
					docIndex.Save(sIndexPath);
					return DalvoniaErrorCodes.ERR_OK;
				}
				catch (Exception Ex)
				{
					ologger.LogToFile("Storage stand-in ::: " + sCall + " failed ::: " + Ex.Message, LogActionStatus.FAILURE, LogActionType.Error);
					return DalvoniaErrorCodes.TestConnectionInternalError;
				}
			}
		}

		/// <summary>
		/// Writes the content at the file's destination (aWrite gets the target path) and records
		/// it in the index in place of what that destination held.
		/// </summary>
		private void vStore(XmlDocument docIndex, OnlineFile ofFile, string sID, Action<string> aWrite)
		{
			string sDestination = sEntryName(ofFile.FileDestination);
			// An rsync delta comes under its base's destination: it is kept beside the base, as
			// an xdelta ".zxd" is, so the base that rebuilds the file stays.
			uint nRSyncDelta = (uint)(FileFlags.FlagsNumbers.DeltaFile | FileFlags.FlagsNumbers.RSyncDelta);
			if ((ofFile.FileFlags & nRSyncDelta) == nRSyncDelta)
			{
				sDestination += ".zxd";
			}
			string sTarget = sStoragePath(sDestination);
			Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
			aWrite(sTarget);
			foreach (XmlNode xnOld in docIndex.SelectNodes("Index/File[@Destination=" + Settings.XPathLiteral(sDestination) + "]"))
			{
				xnOld.ParentNode.RemoveChild(xnOld);
			}
			XmlElement xeFile = docIndex.CreateElement("File");
			xeFile.SetAttribute("Destination", sDestination);
			xeFile.SetAttribute("Path", ofFile.CallBackPath);
			xeFile.SetAttribute("Hash", ofFile.FileHash);
			xeFile.SetAttribute("ID", sID);
			docIndex.DocumentElement.AppendChild(xeFile);
			ologger.LogToFile("Storage stand-in ::: stored " + sDestination, LogActionStatus.Success, LogActionType.FileAdd);
		}

		private string sStoragePath(string sDestination)
		{
			return Path.Combine(sStorageFolder, sEntryName(sDestination));
		}

		/// <summary>
		/// A name relative to the storage folder (or in a bundle): forward slashes, no leading one.
		/// </summary>
		private static string sEntryName(string sName)
		{
			return sName.Replace("\\", "/").TrimStart('/');
		}

		private static bool bIsUnderPathHash(string sPath, string sPathHash)
		{
			for (string sFolder = sPath; !string.IsNullOrEmpty(sFolder); sFolder = Path.GetDirectoryName(sFolder))
			{
				if (HashGenerator.sComputeHashForString(sFolder).ToString() == sPathHash)
				{
					return true;
				}
			}
			return false;
		}

		#endregion
	}
}

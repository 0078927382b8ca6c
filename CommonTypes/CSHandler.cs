using System;
using System.IO;
using System.Xml;
using Dalvonia.BackupManager;
using DalvoniaSharedLib;
using Ionic.Zip;

namespace Dalvonia.CommonTypes
{
	/// <summary>
	/// The CES side: the files the compressor packs to CESDrive\&lt;product&gt;\HDGUID, named
	/// H&lt;ext&gt; after the hash of their original path. HDGUID names this machine's folder; it
	/// is made once and kept in Settings.xml (CES:HDGUID).
	/// </summary>
	public class CSHandler
	{
		#region Members

		public string FilesEncryptionPWD;
		public string HDGUID;
		private const string sFileIDsFileName = "CSEFiles.xml";
		private readonly object m_oFileIDsLock = new object();

		#endregion

		public CSHandler()
		{
			Settings oSettings = Settings.GetInstance();
			HDGUID = oSettings.GetValue("CES:HDGUID", Settings.SettingsType.CONFIGURATION);
			if (string.IsNullOrEmpty(HDGUID))
			{
				HDGUID = Guid.NewGuid().ToString();
				oSettings.SetValue("CES:HDGUID", HDGUID);
			}
			FilesEncryptionPWD = string.Empty;
		}

		#region Files on the CES drive

		/// <summary>
		/// What the CES drive holds for the original file: its size, UTC modification file time
		/// and flags, read from the packed file (the zip entry, or the plain copy of a streamed
		/// file). Null when nothing is packed for it.
		/// </summary>
		public CSEFile oGetOnlineInfoForCSEFile(string sFilePath)
		{
			string sPackedFilePath = sGetPackedFilePath(sFilePath);
			if (!File.Exists(sPackedFilePath))
			{
				CoreStaticMembers.ologger.LogToFile("CSHandler ... no CES file for : " + sFilePath);
				return null;
			}

			CSEFile oFile = new CSEFile();
			oFile.sOriginalFilePath = sFilePath;
			oFile.OnlineFile = new CSEFile.CSEOnlineFile();
			FileFlags oFlags = new FileFlags();
			if (ZipFile.IsZipFile(sPackedFilePath))
			{
				using (ZipFile oZip = ZipFile.Read(sPackedFilePath))
				{
					foreach (ZipEntry oEntry in oZip)
					{
						oFile.OnlineFile.FileSize = oEntry.UncompressedSize;
						oFile.OnlineFile.FileModifcationDate = oEntry.ModifiedTime.ToFileTimeUtc();
						oFlags.IsCompressed = true;
						oFlags.IsEncrypted = (oEntry.Encryption != EncryptionAlgorithm.None);
						break;
					}
				}
			}
			else
			{
				FileInfo fiPacked = new FileInfo(sPackedFilePath);
				oFile.OnlineFile.FileSize = fiPacked.Length;
				oFile.OnlineFile.FileModifcationDate = fiPacked.LastWriteTimeUtc.ToFileTimeUtc();
			}
			oFile.OnlineFile.FileFlags = (uint)oFlags.Flags;
			return oFile;
		}

		/// <summary>
		/// Records the storage's id of the file beside the packed files, in CSEFiles.xml
		/// (File elements with the original path, the packed name and the id).
		/// </summary>
		public void vUpdateFileIDFromServer(string sFileID, string sFilePath)
		{
			lock (m_oFileIDsLock)
			{
				string sIDsFilePath = Path.Combine(sGetCESFolderPath(), sFileIDsFileName);
				XmlDocument xdoc = new XmlDocument();
				if (File.Exists(sIDsFilePath))
				{
					xdoc.Load(sIDsFilePath);
				}
				else
				{
					xdoc.AppendChild(xdoc.CreateXmlDeclaration("1.0", "utf-8", null));
					xdoc.AppendChild(xdoc.CreateElement("CSEFiles"));
				}
				XmlElement xeFile = (XmlElement)xdoc.DocumentElement.SelectSingleNode("File[@Path=" + Settings.XPathLiteral(sFilePath) + "]");
				if (xeFile == null)
				{
					xeFile = xdoc.CreateElement("File");
					xeFile.SetAttribute("Path", sFilePath);
					xeFile.SetAttribute("Name", Path.GetFileName(sGetPackedFilePath(sFilePath)));
					xdoc.DocumentElement.AppendChild(xeFile);
				}
				xeFile.SetAttribute("ID", sFileID ?? string.Empty);
				Settings.SaveXml(xdoc, sIDsFilePath);
			}
		}

		/// <summary>
		/// CESDrive\&lt;product&gt;\HDGUID, as the engine points the compressor at it.
		/// </summary>
		private string sGetCESFolderPath()
		{
			Settings oSettings = Settings.GetInstance();
			string sAppName = oSettings._brandingVars.IsBranded ? oSettings._brandingVars.ProductName : "Dalvonia";
			return Path.GetFullPath(Path.Combine(oSettings._DalvoniaCESConfig.CESDrive + "\\" + sAppName, HDGUID).Replace('\\', Path.DirectorySeparatorChar));
		}

		private string sGetPackedFilePath(string sFilePath)
		{
			return Path.Combine(sGetCESFolderPath(), HashGenerator.sComputeHashForString(sFilePath) + Path.GetExtension(sFilePath));
		}

		#endregion
	}
}

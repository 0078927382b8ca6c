using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using DalvoniaSharedLib;

namespace Dalvonia.ThumbnailsManager
{
	/// <summary>
	/// Makes the small and the large JPEG thumbnail of an image in the temp folder, as
	/// H.Sgsthumb and H_L.Sgsthumb (H: the hash of the image's path), each with the .gsxml
	/// descriptor the thumbnails upload (Upload(true, …)) reads, and keeps their hashes for the
	/// image's own descriptor.
	/// </summary>
	public class ThumbnailsManager
	{
		#region Members

		public string sLargeThumbHash;
		public string sSmallThumbHash;
		private string m_sFilePath;

		private const string sSmallThumbExtension = ".Sgsthumb";
		private const string sLargeThumbExtension = ".Lgsthumb";

		#endregion

		public ThumbnailsManager(string sFilePath)
		{
			m_sFilePath = sFilePath;
			sSmallThumbHash = string.Empty;
			sLargeThumbHash = string.Empty;
		}

		/// <summary>
		/// A failure is logged and leaves both hashes empty (the image then has no thumbnail)
		/// and no thumbnail files behind.
		/// </summary>
		public void vGenerateThumbs()
		{
			string sName = HashGenerator.sComputeHashForString(m_sFilePath).ToString();
			string sSmallThumbPath = Path.Combine(CoreStaticMembers.oSettings.TempFolderPath, sName + sSmallThumbExtension);
			string sLargeThumbPath = Path.Combine(CoreStaticMembers.oSettings.TempFolderPath, sName + "_L" + sSmallThumbExtension);
			try
			{
				BririRo.ThumbnailsGenerator oGenerator = new BririRo.ThumbnailsGenerator();
				oGenerator.vGenerateThumbnail(m_sFilePath, sSmallThumbPath, 90, 90, 40L, null);
				oGenerator.vGenerateThumbnail(m_sFilePath, sLargeThumbPath, 600, 600, 75L, null);
				string sSmallHash = sComputeFileHash(sSmallThumbPath);
				string sLargeHash = sComputeFileHash(sLargeThumbPath);
				vWriteDescriptor(sSmallThumbPath, sSmallThumbExtension, sSmallHash, FileFlags.FlagsNumbers.SmallThumb);
				vWriteDescriptor(sLargeThumbPath, sLargeThumbExtension, sLargeHash, FileFlags.FlagsNumbers.LargeThumb);
				sSmallThumbHash = sSmallHash;
				sLargeThumbHash = sLargeHash;
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogException("Exception while generating the thumbnails of : " + m_sFilePath, ex);
				foreach (string sPath in new string[] { sSmallThumbPath, sLargeThumbPath, sSmallThumbPath + ".gsxml", sLargeThumbPath + ".gsxml" })
				{
					try
					{
						File.Delete(sPath);
					}
					catch (Exception)
					{
					}
				}
			}
		}

		#region Helpers

		private static string sComputeFileHash(string sPath)
		{
			HashGenerator oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());
			using (FileStream fs = new FileStream(sPath, FileMode.Open, FileAccess.Read))
			{
				oHashGenerator.byteArrComputeHash(fs);
			}
			return oHashGenerator.ToString();
		}

		/// <summary>
		/// The thumbnail's descriptor, &lt;thumbnail&gt;.gsxml, in the OnlineApi/GSXml form: the
		/// thumbnail as source, the image's remote name plus sRemoteExtension as destination,
		/// the image as callback.
		/// </summary>
		private void vWriteDescriptor(string sThumbPath, string sRemoteExtension, string sHash, FileFlags.FlagsNumbers enumThumbFlag)
		{
			FileInfo fiThumb = new FileInfo(sThumbPath);
			FileInfo fiImage = new FileInfo(m_sFilePath);
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.AppendChild(xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null));
			XmlElement xeMainElement = xmlDoc.CreateElement("GSXml");
			xmlDoc.AppendChild(xmlDoc.CreateElement("OnlineApi")).AppendChild(xeMainElement);

			string[,] sArrValues =
			{
				{ "SourcePath", fiThumb.FullName },
				{ "DestinationPath", m_sFilePath.Replace(@"\", "/").Replace(":", "") + sRemoteExtension },
				{ "IsSystemFile", "False" },
				{ "IsThumbnail", "True" },
				{ "UploadSize", fiThumb.Length.ToString() },
				{ "UncompressedSize", fiThumb.Length.ToString() },
				{ "CompressedSize", fiThumb.Length.ToString() },
				{ "FileCost", fiThumb.Length.ToString() },
				{ "FileHash", sHash.ToUpper() },
				{ "FileModificationDate", fiImage.LastWriteTimeUtc.ToFileTimeUtc().ToString() },
				{ "FileAttributes", Convert.ToInt32(fiThumb.Attributes).ToString() },
				{ "Flags", ((int)enumThumbFlag).ToString() },
				{ "CallbackPath", m_sFilePath }
			};
			for (int i = 0; i < sArrValues.GetLength(0); i++)
			{
				xeMainElement.AppendChild(xmlDoc.CreateElement(sArrValues[i, 0])).InnerText = sArrValues[i, 1];
			}
			Settings.SaveXml(xmlDoc, sThumbPath + ".gsxml");
		}

		#endregion
	}
}

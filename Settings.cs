/*
 * Loads Settings.xml into an XmlDocument and fills each section object by reflection, then makes
 * the path fields full and creates the working folders. GetValue and SetValue share one lock, and
 * SetValue saves the whole file at once. Load must run first: until then GetInstance returns null.
 * nLoadGlobalSettings re-reads the file into the same instance. The archive and hybrid dates are
 * read only on request, through LoadArchiveConfig and LoadHybridConfig.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using DalvoniaSharedLib;

namespace Dalvonia
{
	/// <summary>
	/// The settings singleton over one Settings.xml in the data folder. GetValue("Section:Name")
	/// reads element Name under Section; the nested objects are filled from the section of their
	/// name. Relative paths are under the data folder.
	/// </summary>
	public class Settings
	{
		#region Members

		/// <summary>
		/// Set only by Load. A later Load replaces it, while references taken earlier keep the old
		/// instance.
		/// </summary>
		private static Settings m_oInstance;
		/// <summary>
		/// Guards m_xdocSettings for GetValue, SetValue and the re-read in nLoadGlobalSettings.
		/// </summary>
		private readonly object m_oLock = new object();
		/// <summary>
		/// Kept in memory after loading: GetValue reads it rather than the file, so outside edits
		/// are seen only after a re-read.
		/// </summary>
		private XmlDocument m_xdocSettings;
		public string sSettingsFilePath;
		public string sDataFolder;
		/// <summary>
		/// Set to MainLog.txt by vReadFile and replaced by nLoadGlobalSettings with the name it is
		/// given.
		/// </summary>
		public string sLogFilePath;

		public Settings.BrandingVars _brandingVars;
		public Settings.Configurations _Configurations;
		public Settings.DalvoniaCESConfig _DalvoniaCESConfig;
		public Settings.DalvoniaPaths _DalvoniaPaths;
		public Settings.OnlineSettings _OnlineSettings;
		/// <summary>
		/// Not filled at load: these dates stay DateTime.MinValue until LoadArchiveConfig or
		/// LoadHybridConfig runs.
		/// </summary>
		public Settings.ArchiveConfig archiveConfig = new ArchiveConfig();
		public Settings.HybridConfig hybridConfig = new HybridConfig();

		#endregion

		#region Load

		/// <summary>
		/// Loads the data folder's Settings.xml and makes it the instance GetInstance returns.
		/// </summary>
		public static Settings Load(string sDataFolder)
		{
			Settings oSettings = new Settings();
			// Made full first, since sUnderDataFolder combines every relative setting with it.
			oSettings.sDataFolder = Path.GetFullPath(sDataFolder);
			oSettings.sSettingsFilePath = Path.Combine(oSettings.sDataFolder, "Settings.xml");
			oSettings.vReadFile();
			// Published only after a successful read, so an XML that fails to load leaves the
			// previous instance in place.
			m_oInstance = oSettings;
			return oSettings;
		}

		private void vReadFile()
		{
			XmlDocument xdoc = new XmlDocument();
			xdoc.Load(sSettingsFilePath);
			// Assigned before the sections are read, because oReadSection goes through GetValue.
			// GetValue takes m_oLock, which nLoadGlobalSettings already holds; Monitor locks are
			// reentrant, so this does not deadlock.
			m_xdocSettings = xdoc;
			_brandingVars = oReadSection<BrandingVars>("Branding");
			_Configurations = oReadSection<Configurations>("Configurations");
			_DalvoniaCESConfig = oReadSection<DalvoniaCESConfig>("CES");
			_DalvoniaPaths = oReadSection<DalvoniaPaths>("Paths");
			_OnlineSettings = oReadSection<OnlineSettings>("Online");
			// The cast needs every DalvoniaPaths field to be a string. Each is made full, but only
			// the names in sArrFolderNames are created as folders; file paths such as DataXMLPath
			// only become full.
			foreach (FieldInfo fi in typeof(DalvoniaPaths).GetFields())
			{
				string sPath = sUnderDataFolder((string)fi.GetValue(_DalvoniaPaths));
				fi.SetValue(_DalvoniaPaths, sPath);
				if (!string.IsNullOrEmpty(sPath) && Array.IndexOf(sArrFolderNames, fi.Name) >= 0)
				{
					Directory.CreateDirectory(sPath);
				}
			}
			// These two paths live outside DalvoniaPaths, so they are made full separately.
			_Configurations.HybridBackupFolder = sUnderDataFolder(_Configurations.HybridBackupFolder);
			_DalvoniaCESConfig.CESDrive = sUnderDataFolder(_DalvoniaCESConfig.CESDrive);
			// RootDirectory must be set, or this throws. Trailing separators collapse to one, so
			// "Root//" becomes "Root" plus one separator.
			_DalvoniaPaths.RootDirectory = _DalvoniaPaths.RootDirectory.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
			// LogsFolder is already full here, so the log path is full too.
			sLogFilePath = Path.Combine(_DalvoniaPaths.LogsFolder, "MainLog.txt");
		}

		/// <summary>
		/// A relative path of the settings made full under the data folder; empty stays empty.
		/// </summary>
		private string sUnderDataFolder(string sPath)
		{
			// Path.Combine returns a rooted sPath as is, so absolute settings pass through, and
			// GetFullPath resolves ".." parts. With data folder C:\Data, "Jobs\..\Temp" gives
			// C:\Data\Temp.
			return string.IsNullOrEmpty(sPath) ? sPath : Path.GetFullPath(Path.Combine(sDataFolder, sPath));
		}

		/// <summary>
		/// DalvoniaPaths fields that name folders to create at load.
		/// </summary>
		private static readonly string[] sArrFolderNames = { "RootDirectory", "JobFolder", "BackupCacheDirectory", "DeDupTempFolderPath", "TempFolderPath", "ThumbsCacheFolderPath", "LogsFolder", "LongPathFolder", "StatePath" };

		/// <summary>
		/// Each public field of T is looked up as Section:FieldName. A missing element keeps the
		/// field's default; an empty one sets a string field to null and leaves other types
		/// unchanged.
		/// </summary>
		private T oReadSection<T>(string sSection) where T : new()
		{
			T oSection = new T();
			foreach (FieldInfo fi in typeof(T).GetFields())
			{
				string sValue = GetValue(sSection + ":" + fi.Name, SettingsType.CONFIGURATION);
				if (sValue == null)
				{
					continue;
				}
				if (fi.FieldType == typeof(string))
				{
					fi.SetValue(oSection, sValue.Length == 0 ? null : sValue);
				}
				else if (sValue.Length > 0)
				{
					// A value that does not parse throws out of the read, for example "yes" for a
					// bool field.
					fi.SetValue(oSection, oParse(sValue, fi.FieldType));
				}
			}
			return oSection;
		}

		private static object oParse(string sValue, Type type)
		{
			if (type == typeof(DateTime))
			{
				// RoundtripKind keeps the Kind written by sDateToString, so a saved date reads
				// back as the same DateTime.
				return DateTime.Parse(sValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			}
			if (type.IsEnum)
			{
				// Enum names match with case ignored; a number string parses too, even one outside
				// the defined values.
				return Enum.Parse(type, sValue, true);
			}
			// Other types use the invariant culture, so a double needs a dot: "1.5" parses, "1,5"
			// does not.
			return Convert.ChangeType(sValue, type, CultureInfo.InvariantCulture);
		}

		#endregion

		#region Values

		public static Settings GetInstance()
		{
			return m_oInstance;
		}

		/// <summary>
		/// The text of element Name under Section, or null when it is missing. The type does not
		/// pick another file: there is one Settings.xml.
		/// </summary>
		public string GetValue(string sKey, Settings.SettingsType type)
		{
			lock (m_oLock)
			{
				// The key becomes an XPath relative to the root element, so
				// "Configurations:BlockLevelType" selects Configurations/BlockLevelType. Only the
				// first match is read, and its text is trimmed.
				XmlNode node = m_xdocSettings.DocumentElement.SelectSingleNode(sKey.Replace(':', '/'));
				return node == null ? null : node.InnerText.Trim();
			}
		}

		/// <summary>
		/// Writes element Name under Section (creating both when missing) and saves the file.
		/// </summary>
		public void SetValue(string sKey, string sValue)
		{
			lock (m_oLock)
			{
				XmlNode parent = m_xdocSettings.DocumentElement;
				// Walks the key one part at a time, creating missing elements, so
				// "Hybrid:lastPurgeDate" adds Hybrid and then lastPurgeDate under the root.
				foreach (string sName in sKey.Split(':'))
				{
					XmlNode child = parent.SelectSingleNode(sName);
					if (child == null)
					{
						child = parent.AppendChild(m_xdocSettings.CreateElement(sName));
					}
					parent = child;
				}
				parent.InnerText = sValue;
				// Each SetValue writes the whole document to disk while the lock is held.
				m_xdocSettings.Save(sSettingsFilePath);
			}
		}

		public static string sDateToString(DateTime dt)
		{
			// The round-trip "o" format, which oParse reads back with RoundtripKind.
			return dt.ToString("o", CultureInfo.InvariantCulture);
		}

		public bool EnableWatcher()
		{
			return _Configurations.EnableWatcher;
		}

		public List<string> GetForcedBlockLevelExts()
		{
			return lstGetExtensions("Configurations:ForcedBlockLevelExts");
		}

		public List<string> GetForcedVSSExts()
		{
			return lstGetExtensions("Configurations:ForcedVSSExts");
		}

		private List<string> lstGetExtensions(string sKey)
		{
			List<string> lstExtensions = new List<string>();
			string sValue = GetValue(sKey, SettingsType.CONFIGURATION);
			if (!string.IsNullOrEmpty(sValue))
			{
				// Splits on ';', ',' or space, adds a leading dot and lowers the case: "PST,
				// .Doc;txt" gives ".pst", ".doc", ".txt".
				foreach (string sExt in sValue.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
				{
					lstExtensions.Add((sExt.StartsWith(".") ? sExt : "." + sExt).ToLower());
				}
			}
			return lstExtensions;
		}

		public void LoadArchiveConfig()
		{
			archiveConfig.lastArchiveUploadDate = dtiReadDate("AppConfig:lastArchiveUploadDate");
		}

		public void SaveArchiveConfig()
		{
			// Goes through SetValue, so the file is saved at once.
			SetValue("AppConfig:lastArchiveUploadDate", sDateToString(archiveConfig.lastArchiveUploadDate));
		}

		public void LoadHybridConfig()
		{
			hybridConfig.lastPurgeDate = dtiReadDate("Hybrid:lastPurgeDate");
		}

		public void SaveHybridConfig()
		{
			SetValue("Hybrid:lastPurgeDate", sDateToString(hybridConfig.lastPurgeDate));
		}

		private DateTime dtiReadDate(string sKey)
		{
			string sValue = GetValue(sKey, SettingsType.CONFIGURATION);
			// A missing or empty value gives DateTime.MinValue, the same as a date never set.
			return string.IsNullOrEmpty(sValue) ? DateTime.MinValue : (DateTime)oParse(sValue, typeof(DateTime));
		}

		/// <summary>
		/// Re-reads Settings.xml and names the log file in the logs folder.
		/// </summary>
		public int nLoadGlobalSettings(string sLogFileName)
		{
			lock (m_oLock)
			{
				// The re-read replaces the section objects, so references to the old ones keep
				// their old values.
				vReadFile();
			}
			// Set after the read, replacing the MainLog.txt name vReadFile just set.
			sLogFilePath = Path.Combine(_DalvoniaPaths.LogsFolder, sLogFileName);
			// Always 0; a failed read throws instead.
			return 0;
		}

		#endregion

		#region Members of the engine and the OM

		public string BackupCacheFolderPath { get { return _DalvoniaPaths.BackupCacheDirectory; } }
		public string DeDupTempFolderPath { get { return _DalvoniaPaths.DeDupTempFolderPath; } }
		public string TempFolderPath { get { return _DalvoniaPaths.TempFolderPath; } }
		public string DataXMLFilePath { get { return _DalvoniaPaths.DataXMLPath; } }
		public string AutoExcludeXMLFilePath { get { return _DalvoniaPaths.AutoExcludeXMLFilePath; } }
		public string PolicyXMLFilePath { get { return _DalvoniaPaths.PolicyXMLFilePath; } }
		public eunmCPUMode CPUMode { get { return _Configurations.CPUMode; } }
		public int MaxNameLength { get { return _Configurations.MaxNameLength; } }
		public string LongPathFolder { get { return _DalvoniaPaths.LongPathFolder; } }
		public string StatePath { get { return _DalvoniaPaths.StatePath; } }

		#endregion

		#region Static helpers

		/// <summary>
		/// Thumbnails are made only of files no larger than Configurations:MaxThumbFileSizeMB.
		/// </summary>
		public static bool NeedGenerateThumb(long lFileSize)
		{
			// Zero-byte files are excluded. The limit is in MB: 5 gives 5 * 1024 * 1024 =
			// 5,242,880 bytes, and a file of exactly that size still qualifies.
			return lFileSize > 0 && lFileSize <= GetInstance()._Configurations.MaxThumbFileSizeMB * 1024L * 1024L;
		}

		public static void SaveXml(XmlDocument doc, string sPath)
		{
			string sFolder = Path.GetDirectoryName(Path.GetFullPath(sPath));
			// Creates the target folder first, so Save does not fail on a missing directory.
			Directory.CreateDirectory(sFolder);
			doc.Save(sPath);
		}

		/// <summary>
		/// A file counts as cold storage only while cold storage is enabled.
		/// </summary>
		public static bool ValidateColdStorageitem(bool bIsColdStorage)
		{
			return bIsColdStorage && GetInstance()._Configurations.EnableColdStorage;
		}

		/// <summary>
		/// The value as an XPath string literal, with concat() when it holds both quote kinds.
		/// </summary>
		public static string XPathLiteral(string value)
		{
			// XPath string literals have no escape, so the value is quoted with whichever quote
			// kind it lacks. A value holding both kinds is split at each apostrophe and rebuilt
			// with concat: it's "x" gives concat('it', "'", 's "x"').
			if (!value.Contains("'"))
			{
				return "'" + value + "'";
			}
			if (!value.Contains("\""))
			{
				return "\"" + value + "\"";
			}
			StringBuilder sb = new StringBuilder("concat(");
			string[] sArrParts = value.Split('\'');
			for (int i = 0; i < sArrParts.Length; i++)
			{
				if (i > 0)
				{
					// Puts back the apostrophe the split removed, as a double-quoted literal.
					sb.Append(", \"'\", ");
				}
				sb.Append("'" + sArrParts[i] + "'");
			}
			return sb.Append(")").ToString();
		}

		#endregion

		public class ArchiveConfig
		{
			public DateTime lastArchiveUploadDate;
		}

		public class BrandingVars
		{
			public bool IsBranded;
			public string ProductName;
		}

		/// <summary>
		/// Field names must match the element names under Configurations exactly, since
		/// oReadSection finds them by reflection.
		/// </summary>
		public class Configurations
		{
			public bool EnableBackupInterval;
			public double BackupIntervalMinutes;
			public bool EnableColdStorage;
			public bool EnableStream;
			public bool EnbaleHybridBackup;
			public bool EnableWatcher;
			public double FullScanInterval;
			public string HybridBackupFolder;
			public int HybridSizeinGB;
			/// <summary>
			/// Parsed with RoundtripKind, like the dates written by sDateToString.
			/// </summary>
			public DateTime LastSuccessScan;
			public bool LimitHybridBackupSize;
			public int StorageType;
			/// <summary>
			/// Parsed as an enum name with case ignored.
			/// </summary>
			public eunmCPUMode CPUMode;
			public int MaxNameLength;
			public long MaxThumbFileSizeMB;
		}

		public class DalvoniaCESConfig
		{
			public string CESDrive;
			public bool CESEnabled;
			public string CESPass;
		}

		/// <summary>
		/// Every field must stay a string, because vReadFile casts each one to string when making
		/// it full.
		/// </summary>
		public class DalvoniaPaths
		{
			public string RootDirectory;
			public string JobFolder;
			public string BackupCacheDirectory;
			public string DeDupTempFolderPath;
			public string TempFolderPath;
			public string ThumbsCacheFolderPath;
			public string LogsFolder;
			public string LongPathFolder;
			public string StatePath;
			public string DataXMLPath;
			public string PolicyXMLFilePath;
			public string AutoExcludeXMLFilePath;
			public string RenameAutoExclude;
			public string HybridDBPath;
			public string BackupRunSettingXMLFilePath;
		}

		public class HybridConfig
		{
			public DateTime lastPurgeDate;
		}

		public class OnlineSettings
		{
			public bool AllowNonLocalDrivesBackup;
			public string EncryptionPassword;
			public string PluginPath;
			public string PluginClass;
			public string StorageFolder;
		}

		public enum SettingsType
		{
			CONFIGURATION,
			Dynamic,
			Local,
			SETTINGS_TYPE_FILE,
			STGeneral
		}
	}
}

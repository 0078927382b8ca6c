using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Dalvonia.CommonTypes;

namespace Dalvonia.HybridBackup
{
	/// <summary>
	/// Which files stay out of the hybrid copy: the wildcard patterns of Hybrid:ExcludedFilters in
	/// Settings.xml (separated by ';', '*' and '?' as wildcards, matched against the whole path,
	/// '\' and '/' alike, case ignored). For example "*.iso;*\Temp\*".
	/// </summary>
	public class HybridFiltersManager
	{
		#region Members

		private List<Regex> m_lstExcludeFilters;

		#endregion

		public HybridFiltersManager()
		{
			m_lstExcludeFilters = new List<Regex>();
		}

		/// <summary>
		/// Reads the exclude patterns from the settings again.
		/// </summary>
		public void Init()
		{
			List<Regex> lstFilters = new List<Regex>();
			string sValue = Settings.GetInstance().GetValue("Hybrid:ExcludedFilters", Settings.SettingsType.CONFIGURATION);
			if (!string.IsNullOrEmpty(sValue))
			{
				foreach (string sPattern in sValue.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
				{
					string sRegex = Regex.Escape(sNormalize(sPattern.Trim())).Replace(@"\*", ".*").Replace(@"\?", ".");
					lstFilters.Add(new Regex("^" + sRegex + "$", RegexOptions.IgnoreCase));
				}
			}
			m_lstExcludeFilters = lstFilters;
			CoreStaticMembers.ologger.LogToFile("Hybrid filters loaded: " + lstFilters.Count);
		}

		public bool IsFileIncludedInHybrid(string sPath)
		{
			string sNormalized = sNormalize(sPath);
			foreach (Regex oFilter in m_lstExcludeFilters)
			{
				if (oFilter.IsMatch(sNormalized))
				{
					return false;
				}
			}
			return true;
		}

		private static string sNormalize(string sPath)
		{
			return sPath.Replace('\\', '/');
		}
	}
}

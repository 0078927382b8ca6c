using System;

namespace Dalvonia.Versioning
{
	/// <summary>
	/// A rename the watcher saw, kept until the rename timer sends it.
	/// </summary>
	public class RenameObject
	{
		public RenameObject()
		{
		}
		public DateTime firstRenameTime;
		public int HitsDetected;
		public DateTime lastRenameTime;
		public RenamedPath renamedPath;

		public double SecondsSinceFirstRename
		{
			get
			{
				return (DateTime.Now - firstRenameTime).TotalSeconds;
			}
		}
	}
}

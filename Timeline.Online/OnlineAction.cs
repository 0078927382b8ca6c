namespace Timeline.Online
{
	/// <summary>
	/// What the OM is doing with a file or in a request. None is the state of a request that
	/// neither uploads nor downloads (duplicate check, delete, rename, remove).
	/// </summary>
	public enum OnlineAction
	{
		None,
		Download,
		Upload
	}
}

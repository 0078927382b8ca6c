namespace Dalvonia.DataXMlHandler
{
	/// <summary>
	/// The extension groups of Policy.xml (Policy/Type name=).
	/// </summary>
	public enum FilesExtensionsTypes
	{
		Images,
		Videos,
		Audio
	}
}

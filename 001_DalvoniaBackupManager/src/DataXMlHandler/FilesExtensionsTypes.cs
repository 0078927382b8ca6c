using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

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

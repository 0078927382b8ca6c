using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.ThumbnailsManager
{
	public class ThumbnailsManager
	{
		public ThumbnailsManager(string sFilePath)
		{
			throw new NotImplementedException("Compressor plugin, CES and thumbnails");
		}
		public string sLargeThumbHash;
		public string sSmallThumbHash;
		public void vGenerateThumbs()
		{
			throw new NotImplementedException("Compressor plugin, CES and thumbnails");
		}
	}
}

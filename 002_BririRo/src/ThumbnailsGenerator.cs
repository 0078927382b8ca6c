using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace BririRo
{
	public class ThumbnailsGenerator
	{
		public ThumbnailsGenerator()
		{
			throw new NotImplementedException("Compressor plugin, CES and thumbnails");
		}
		public void vGenerateThumbnail(string sSource, string sDestination, int nWidth, int nHeight, long lQuality, object oExtra)
		{
			throw new NotImplementedException("Compressor plugin, CES and thumbnails");
		}
	}
}

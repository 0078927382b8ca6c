using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace BririRo
{
	/// <summary>
	/// Makes a JPEG thumbnail of an image with System.Drawing.
	/// </summary>
	public class ThumbnailsGenerator
	{
		public ThumbnailsGenerator()
		{
		}

		/// <summary>
		/// Scales sSource to fit within nWidth x nHeight, keeping its proportions (never
		/// enlarging it), and saves it to sDestination as a JPEG of quality lQuality (0-100).
		/// oExtra is not used. Errors go to the caller.
		/// </summary>
		public void vGenerateThumbnail(string sSource, string sDestination, int nWidth, int nHeight, long lQuality, object oExtra)
		{
			using (Image imgSource = Image.FromFile(sSource))
			{
				double dScale = Math.Min(1.0, Math.Min((double)nWidth / imgSource.Width, (double)nHeight / imgSource.Height));
				int nThumbWidth = Math.Max(1, (int)Math.Round(imgSource.Width * dScale));
				int nThumbHeight = Math.Max(1, (int)Math.Round(imgSource.Height * dScale));
				using (Bitmap bmpThumb = new Bitmap(nThumbWidth, nThumbHeight))
				{
					using (Graphics oGraphics = Graphics.FromImage(bmpThumb))
					{
						oGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
						oGraphics.DrawImage(imgSource, 0, 0, nThumbWidth, nThumbHeight);
					}
					ImageCodecInfo oJpegCodec = null;
					foreach (ImageCodecInfo oCodec in ImageCodecInfo.GetImageEncoders())
					{
						if (oCodec.FormatID == ImageFormat.Jpeg.Guid)
						{
							oJpegCodec = oCodec;
						}
					}
					using (EncoderParameters oParameters = new EncoderParameters(1))
					{
						oParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, lQuality);
						bmpThumb.Save(sDestination, oJpegCodec, oParameters);
					}
				}
			}
		}
	}
}

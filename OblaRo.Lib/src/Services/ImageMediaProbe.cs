/*
 * Classifies an image path by its file extension alone and never opens the file. Blank paths give
 * ImageInfo.Unknown, unrecognised extensions give Other, and a fresh ImageInfo is returned for
 * every non-blank path.
 */
using System;
using System.IO;
using System.Threading;
using OblaRo.Media;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IImageProbe))]
public class ImageMediaProbe : ServiceBase, IImageProbe
{
	public ImageMediaProbe(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext) { }

	public IImageInfo GetMediaInfo(string filePath, CancellationToken token = default) => GetMediaInfo(filePath, false, token);

	public IImageInfo GetMediaInfo(string filePath, bool forceRefresh, CancellationToken token = default)
	{
		if(string.IsNullOrWhiteSpace(filePath))
			return ImageInfo.Unknown;

		// The extension is lower-cased, so "scan.TIFF" becomes ".tiff" and maps to Tiff. A path
		// with no extension yields an empty string and falls through to Other.
		var ext = Path.GetExtension(filePath).ToLower();

		if(ext == ".bmp")
			return new ImageInfo { Format = ImageFileFormat.Bitmap };
		if(ext == ".png")
			return new ImageInfo { Format = ImageFileFormat.Png };
		if(ext == ".tif" || ext == ".tiff")
			return new ImageInfo { Format = ImageFileFormat.Tiff };
		if(ext == ".jpg" || ext == ".jpe" || ext == ".jpeg" || ext == ".jfif")
			return new ImageInfo { Format = ImageFileFormat.Jpeg };

		return new ImageInfo { Format = ImageFileFormat.Other };
	}
}

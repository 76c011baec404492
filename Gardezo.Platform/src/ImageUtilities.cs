/*
 * Image helpers on System.Drawing: rotate a photo in place from its stored orientation, read the
 * date it was taken, read its size, and resize it then re-encode it as JPEG or PNG bytes. Resizing
 * runs from a file name or stream into the Bitmap overload that draws the scaled copy, then
 * through Encode, which maps the format name via GetCompressFormat. Each method opens and disposes
 * its own source image; only a Bitmap returned by the Bitmap overloads is left for the caller to
 * dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using Image = System.Drawing.Image;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace Gardezo.Platform
{
    [SupportedOSPlatform("windows")]
    public class ImageUtilities
    {
        /// <summary>
        /// Matches each colon; the date reader caps it at the first two.
        /// </summary>
        private static Regex colonRegex = new Regex(":");

        /// <summary>
        /// Returns false when the orientation property is missing or reading, rotating or saving
        /// throws, and true otherwise; the file is re-saved even when the value calls for no
        /// change.
        /// </summary>
        public static bool FixOrientation(string imageFilename)
        {
            using (var image = Image.FromStream(new MemoryStream(File.ReadAllBytes(imageFilename))))
            {
                try
                {
                    PropertyItem propertyItem = image.GetPropertyItem(0x0112);
                    if (propertyItem != null)
                    {
                        // Only the first byte of the value is used, and values outside 1 to 8
                        // leave the pixels unchanged.
                        int orientation = (int)propertyItem.Value[0];
                        RotateFlipType rotateFlip = 0;
                        switch (orientation)
                        {
                            case 1:
                                rotateFlip = RotateFlipType.RotateNoneFlipNone;
                                break;
                            case 2:
                                rotateFlip = RotateFlipType.RotateNoneFlipX;
                                break;
                            case 3:
                                rotateFlip = RotateFlipType.Rotate180FlipNone;
                                break;
                            case 4:
                                rotateFlip = RotateFlipType.Rotate180FlipX;
                                break;
                            case 5:
                                rotateFlip = RotateFlipType.Rotate90FlipX;
                                break;
                            case 6:
                                rotateFlip = RotateFlipType.Rotate90FlipNone;
                                break;
                            case 7:
                                rotateFlip = RotateFlipType.Rotate270FlipX;
                                break;
                            case 8:
                                rotateFlip = RotateFlipType.Rotate270FlipNone;
                                break;
                            default:
                                rotateFlip = RotateFlipType.RotateNoneFlipNone;
                                break;
                        }

                        image.RotateFlip(rotateFlip);
                        // The image was read from a copy in memory, so the file is not held open
                        // and can be saved over.
                        image.Save(imageFilename);
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Falls back to the file's creation time on any failure, such as a missing property or
        /// text that DateTime.Parse rejects under the current culture; a parsed value is marked as
        /// local time.
        /// </summary>
        public static DateTime GetDateTakenFromImage(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (Image myImage = Image.FromStream(fs, false, false))
                try
                {
                    var propItem = myImage.GetPropertyItem(36867);
                    // Only the first two colons become dashes, so the date part parses as a date
                    // while the time keeps its colons.
                    var dateTaken = colonRegex.Replace(Encoding.UTF8.GetString(propItem.Value!), "-", 2);
                    return DateTime.SpecifyKind(DateTime.Parse(dateTaken), DateTimeKind.Local);
                }
                catch
                {
                    return File.GetCreationTime(path);
                }
        }

        public static void GetDimensions(string imageFilename, out int width, out int height)
        {
            // FromFile locks the file until the image is disposed, which happens right after the
            // size is read.
            using (Image image = Image.FromFile(imageFilename))
            {
                width = image.Width;
                height = image.Height;
            }
        }

        public static byte[] ResizeImage(string imageFilename, int width, int height, string encodingFormat, int encodingQuality, bool keepAspectRatio = true, bool filter = true)
        {
            using (var stream = new FileStream(imageFilename, FileMode.Open))
                return ResizeImage(stream,
                                   width,
                                   height,
                                   encodingFormat,
                                   encodingQuality,
                                   keepAspectRatio,
                                   filter);
        }

        public static byte[] ResizeImage(Stream imageStream, int width, int height, string encodingFormat, int encodingQuality, bool keepAspectRatio = true, bool filter = true)
        {
            // The intermediate bitmap is disposed once encoded, so this overload hands back only
            // the bytes.
            var bitmap = ResizeImage(imageStream, width, height, keepAspectRatio, filter);
            var result = Encode(bitmap, encodingFormat, encodingQuality);
            bitmap.Dispose();

            return result;
        }

        public static Bitmap ResizeImage(string imageFilename, int width, int height, bool keepAspectRatio = true, bool filter = true)
        {
            using (var stream = new FileStream(imageFilename, FileMode.Open))
                return ResizeImage(stream, width, height, keepAspectRatio, filter);
        }

        /// <summary>
        /// With keepAspectRatio the smaller scale factor fits the whole image inside width by
        /// height: a 4000 by 3000 source asked for 800 by 800 gets factors 0.2 and about 0.267, so
        /// 0.2 and a result of 800 by 600; without it the image is stretched to exactly the
        /// requested size.
        /// </summary>
        public static Bitmap ResizeImage(Stream imageStream, int width, int height, bool keepAspectRatio = true, bool filter = true)
        {
            Image image = Image.FromStream(imageStream);
            int originalWidth = image.Width;
            int originalHeight = image.Height;

            if (keepAspectRatio)
            {
                var percentWidth = (float)width / originalWidth;
                var percentHeight = (float)height / originalHeight;
                var percent = Math.Min(percentWidth, percentHeight);

                // The casts truncate, so a side can come out a pixel under the exact product.
                width = (int)(originalWidth * percent);
                height = (int)(originalHeight * percent);
            }

            // Sources with an alpha channel get a 32-bit ARGB target so transparency survives;
            // others get 24-bit RGB.
            Bitmap result = new Bitmap(width, height, Image.IsAlphaPixelFormat(image.PixelFormat) ? PixelFormat.Format32bppArgb
                                                                                                  : PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(result))
            {
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.DrawImage(image, 0, 0, width, height);
            }

            image.Dispose();

            return result;
        }

        /// <summary>
        /// Saves through the codec whose format GUID matches the requested format, with quality as
        /// the only encoder parameter, and returns a copy of the memory stream's bytes.
        /// </summary>
        public static byte[] Encode(Bitmap bitmap, string format, int quality)
        {
            ImageFormat compressFormat = GetCompressFormat(format);

            ImageCodecInfo encoder = ImageCodecInfo.GetImageDecoders().SingleOrDefault(c => c.FormatID == compressFormat.Guid);
            System.Drawing.Imaging.Encoder qualityEncoder = System.Drawing.Imaging.Encoder.Quality;
            var encoderParameters = new EncoderParameters(1);
            var encoderParameter = new EncoderParameter(qualityEncoder, (long)quality);
            encoderParameters.Param[0] = encoderParameter;

            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, encoder, encoderParameters);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Dots are stripped and case ignored, so ".JPG", "jpeg" and "Png" are accepted; any other
        /// name throws.
        /// </summary>
        private static ImageFormat GetCompressFormat(string format)
        {
            format = format.Replace(".", string.Empty).ToLowerInvariant();

            if (format == "jpg" || format == "jpeg")
                return ImageFormat.Jpeg;

            if (format == "png")
                return ImageFormat.Png;

            throw new Exception("Unsupported image format: " + format);
        }
    }
}

/*
 * Static helpers for image files through System.Drawing. They apply the orientation tag to the
 * pixels and save the result, read a date from property 36867 with the file's creation time as
 * fallback, read dimensions, and scale an image into a width by height box. The byte-returning
 * ResizeImage chains the Bitmap overload into Encode, which picks JPEG or PNG through
 * GetCompressFormat.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;

namespace Mirotix.Platform {
    public class ImageUtilities {
        /// <summary>
        /// Used with a replacement count of 2, so only the first two colons of the property text
        /// become dashes before DateTime.Parse; later colons stay as they are.
        /// </summary>
        private static Regex colonRegex = new Regex(":");

        public static void FixOrientation(string imageFilename) {
            // The file is first read fully into memory, so it is not held open while Save writes
            // back over the same path; a file without the orientation property is left untouched.
            using (var image = Image.FromStream(new MemoryStream(File.ReadAllBytes(imageFilename)))) {
                PropertyItem propItem = image.PropertyIdList.Contains(0x0112) ? image.GetPropertyItem(0x0112) : null;  // 0x0112 = orientation tag
                if (propItem != null) {
                    // Only the first byte of the property value is taken as the orientation code.
                    int orientation = (int)propItem.Value[0];
                    RotateFlipType flip;
                    switch (orientation) {
                        case 1: flip = RotateFlipType.RotateNoneFlipNone; break;
                        case 2: flip = RotateFlipType.RotateNoneFlipX; break;
                        case 3: flip = RotateFlipType.Rotate180FlipNone; break;
                        case 4: flip = RotateFlipType.Rotate180FlipX; break;
                        case 5: flip = RotateFlipType.Rotate90FlipX; break;
                        case 6: flip = RotateFlipType.Rotate90FlipNone; break;
                        case 7: flip = RotateFlipType.Rotate270FlipX; break;
                        case 8: flip = RotateFlipType.Rotate270FlipNone; break;
                        // Code 1 and any code outside 1 to 8 leave the pixels as they are, but the
                        // image is still saved back below.
                        default: flip = RotateFlipType.RotateNoneFlipNone; break;
                    }
                    image.RotateFlip(flip);
                    image.Save(imageFilename);
                }
            }
       }

        public static DateTime GetDateTakenFromImage(string path) {
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read)) {
                // The two false arguments turn off embedded color management and image data
                // validation; only the property item is read.
                using (Image myImage = Image.FromStream(fileStream, false, false)) {
                    // Any failure inside, whether the property is missing or its text does not
                    // parse, falls back to the file's creation time; a failure to open the file
                    // happens outside this try and propagates.
                    try {
                        PropertyItem propItem = myImage.GetPropertyItem(36867);
                        string dateTaken = colonRegex.Replace(Encoding.UTF8.GetString(propItem.Value), "-", 2);
                        // The parsed value is only labelled Local; no time zone conversion takes
                        // place.
                        return DateTime.SpecifyKind(DateTime.Parse(dateTaken), DateTimeKind.Local);
                    } catch {
                        return File.GetCreationTime(path);
                    }
                }
            }
        }

        public static void GetDimensions(string imageFilename, out int width, out int height) {
            // Image.FromFile keeps the file open until the image is disposed at the end of this
            // block.
            using (var image = Image.FromFile(imageFilename)) {
                width = image.Width;
                height = image.Height;
            }
        }

        public static byte[] ResizeImage(string imageFilename, int width, int height, string encodingFormat, int encodingQuality, bool keepAspectRatio = true, bool filter = true) {
            // The intermediate Bitmap is released once encoded, so only the encoded bytes leave
            // this method.
            using (var resized = ResizeImage(imageFilename, width, height, keepAspectRatio, filter)) {
                var bytes = Encode(resized, encodingFormat, encodingQuality);
                resized.Dispose();
                return bytes;
            }
        }

        /// <summary>
        /// Returns a new Bitmap that the caller owns and must dispose; the source image is disposed
        /// before returning.
        /// </summary>
        public static Bitmap ResizeImage(string imageFilename, int width, int height, bool keepAspectRatio = true, bool filter = true) {
            var sourceImage = Image.FromFile(imageFilename);
            int originalWidth = sourceImage.Width;
            int originalHeight = sourceImage.Height; 

            Bitmap resultImage;

            // Both sides scale by the smaller ratio so the result fits the box: 4000 by 3000 into
            // 800 by 800 gives ratios 0.2 and 0.267, so 800 by 600. Ratios above 1 enlarge, and
            // sizes are truncated to int.
            if (keepAspectRatio) {
                float widthRatio = (float)width / (float)originalWidth;
                float heightRatio = (float)height / (float)originalHeight;

                var ratio = Math.Min(widthRatio, heightRatio);

                width = (int)(originalWidth * ratio);
                height = (int)(originalHeight * ratio);
            }

            // A source with an alpha channel keeps it in 32-bit ARGB, and every other source
            // becomes 24-bit RGB. A side that was truncated to 0 makes this constructor throw.
            resultImage = new Bitmap(width, height, Image.IsAlphaPixelFormat(sourceImage.PixelFormat) ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);

            using (Graphics graphics = Graphics.FromImage(resultImage)) {
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                // The whole source is stretched to exactly width by height, so with
                // keepAspectRatio off the picture is distorted to fill the box.
                graphics.DrawImage(sourceImage, 0, 0, width, height);
            }

            sourceImage.Dispose();

            return resultImage;
        }

        /// <summary>
        /// Takes the codec whose FormatID equals the chosen format's Guid and passes quality as the
        /// single Encoder.Quality parameter; the whole encoded image comes back as a byte array.
        /// </summary>
        public static byte[] Encode(Bitmap bitmap, string format, int quality) {
            ImageFormat f = GetCompressFormat(format);
            ImageCodecInfo info = ImageCodecInfo.GetImageDecoders().SingleOrDefault((ImageCodecInfo c) => c.FormatID == f.Guid);

            System.Drawing.Imaging.Encoder enc = System.Drawing.Imaging.Encoder.Quality;
            EncoderParameters enc_params = new EncoderParameters(1);
            EncoderParameter p = new EncoderParameter(enc, (long)quality);
            enc_params.Param[0] = p;

            using (var @out = new MemoryStream()) {
                bitmap.Save(@out, info, enc_params);
                return @out.ToArray();
            }
        }

        private static ImageFormat GetCompressFormat(string format) {
            // Dots are stripped so that .jpg and jpg match alike; the comparison is
            // case-sensitive, so JPG or PNG in capitals throws.
            format = format.Replace(".", string.Empty);
            if (format == "jpg" || format == "jpeg")
                return ImageFormat.Jpeg;
            else if (format == "png")
                return ImageFormat.Png;
            else
                throw new Exception("Unsupported image format: " + format);
        }
    }
}

/*
 * Treats a picture as a test point whose file is recorded under the "Image" asset key. Static
 * helpers load a file as an iTextSharp image for PDF output. GetReduced loads small files
 * directly. Larger files are resized to a JPEG within the given bounds, keeping aspect ratio, and
 * the sizes and elapsed time are logged to the console.
 */
using Gardezo.Platform;

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Gardezo.Report.Version2
{
    public class Image : TestPoint
    {
        public Image(Guid id, Dictionary<string, string> assets, DateTime time, Location location, string comment, IEnumerable<string> tags)
            : base(id, assets, time, location, comment, tags) { }

        public Image(XElement element)
            : base(element) { }

        public Image(Version1.Image image)
            : base(image)
        {
            // The single Version 1 filename is stored under "Image", replacing any value the base
            // copied there.
            this.Assets["Image"] = image.Filename;
        }

        public string FileName
        {
            get
            {
                // Returns null when no image asset exists instead of letting the dictionary throw.
                if (!this.Assets.ContainsKey("Image")) return null;
                return this.Assets["Image"];
            }
        }

        static int MIN_FILE_SIZE_FOR_REDUCTION_kB = 400;
        static int IMAGE_JPEG_QUALITY = 90;

        /// <summary>
        /// Get an image from a path
        /// </summary>
        public static iTextSharp.text.Image Get(string path)
        {
            return iTextSharp.text.Image.GetInstance(path);
        }

        /// <summary>
        /// Get an image from a path, reduced in size to a maximum width and height
        /// </summary>
        public static iTextSharp.text.Image GetReduced(string path, int maxWidth, int maxHeight)
        {
            var fi = new FileInfo(path);
            // The threshold is 400 × 1000 = 400,000 bytes: a 399,999-byte file loads as is, while
            // a 400,000-byte file is resized.
            if (new FileInfo(path).Length < (MIN_FILE_SIZE_FOR_REDUCTION_kB * 1000))
            {
                return iTextSharp.text.Image.GetInstance(path);
            }

            var tStart = DateTime.Now;
            Console.WriteLine("[Reports] Image too big ({0:0} kB). Resizing.", fi.Length / 1000);
            // Resizing is done at JPEG quality 90; the result is loaded directly rather than
            // written back to disk.
            var resized = ImageUtilities.ResizeImage(
                path,
                maxWidth,
                maxHeight,
                "jpg", IMAGE_JPEG_QUALITY,
                keepAspectRatio: true
            );

            // Elapsed time comes from the tick difference between start and now.
            Console.WriteLine("[Reports] Resized to {0:0} kB in {1:0.0} ms", resized.Length / 1000, new TimeSpan(DateTime.Now.Ticks - tStart.Ticks).TotalMilliseconds);
            return iTextSharp.text.Image.GetInstance(resized);
        }
    }
}

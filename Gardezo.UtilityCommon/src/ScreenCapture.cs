/*
 * Takes screenshots. CaptureScreen sizes a bitmap to the screen that holds point (0,0), and
 * CaptureImage copies that region into a new bitmap. Capture then encodes the bitmap, writes it to
 * a file and disposes it. CaptureImage's returned bitmap must be disposed by its caller.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Gardezo.UtilityCommon
{
    // Source: https://stackoverflow.com/questions/363891/how-do-i-take-a-screenshot-using-c
    public class ScreenCapture
    {
        [SupportedOSPlatform("windows")]
        public static void Capture(string fileName, ImageFormat imageFormat)
        {
            using (var image = CaptureScreen())
            {
                SaveImageAs(image, fileName, imageFormat);
            }
        }

        [SupportedOSPlatform("windows")]
        public static Bitmap CaptureScreen()
        {
            // Screen.GetBounds at (0,0) picks the display containing that point, normally the
            // primary one, so other monitors are left out.
            Size captureSize = Screen.GetBounds(new Point(0, 0)).Size;
            return CaptureImage(new Point(0, 0), captureSize);
        }

        public static Bitmap CaptureImage(Point upperLeftSource, Size size)
        {
            var image = new Bitmap(size.Width, size.Height);
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.CopyFromScreen(upperLeftSource, Point.Empty, size);
            }
            return image;
        }

        public static void SaveImageAs(Bitmap image, string fileName, ImageFormat imageFormat)
        {
            var mStream = new MemoryStream();
            image.Save(mStream, imageFormat);

            // Can't save from memory stream because the file would be locked from a prior usage
            byte[] imagebytes = mStream.ToArray();
            // File.WriteAllBytes replaces any existing file with that name.
            File.WriteAllBytes(fileName, imagebytes);
        }
    }
}

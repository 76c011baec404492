/*
 * Loads images for PDF reports, either from resources embedded in this assembly or from a file
 * path, and logs any load failure to the console and returns null instead of throwing. Derived
 * reports implement Write to render into a stream.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Gardezo.Report.Version2.Pdf
{
    using Image = iTextSharp.text.Image;

    public abstract class AbstractPdfReport
    {
        static AbstractPdfReport()
        {
            // Runs once before the type is first used, so code-page encodings are available
            // through Encoding for the PDF library.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public abstract void Write(Stream stream);

        public static Image GetEmbeddedImage(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;

            try
            {
                var assembly = Assembly.GetAssembly(typeof(AbstractPdfReport));
                string resourceName = "Gardezo.Report.Resources." + name;
                // The resource name is the fixed prefix plus name. Any failure, including a
                // missing resource, ends in the catch below and yields null.
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    return Image.GetInstance(stream);
                }
            }
            catch (Exception e)
            {
                Log("Failed to load {0}:\n{1}", name, e);
                return null;
            }
        }

        public static Image GetImage(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;

            try
            {
                return Image.GetInstance(path);
            }
            catch (Exception e)
            {
                Log("Failed to load {0}:\n{1}", path, e);
                return null;
            }
        }

        protected static void Log(string message, params object[] args)
        {
            Console.WriteLine($"[AbstractPdfReport] {message}", args);
        }
    }
}

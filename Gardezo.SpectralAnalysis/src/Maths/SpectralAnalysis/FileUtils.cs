/*
 * Writes text, complex vectors and complex matrices to ASCII files, replacing any existing file at
 * the combined path and name.
 */
using System.Globalization;
using System.Text;
using Gardezo.Lapack;
using Gardezo.Platform;

namespace Gardezo.Maths.SpectralAnalysis
{
    /// <summary>
    /// Class for generic file utils, it is shared by all estimators.
    /// NOTE: It is internal so it is not visible outside the library.
    /// </summary>
    internal static class FileUtils
    {
        public static void SaveToFile(string filename, string path, StringBuilder data)
        {
            using StreamWriter sw = new StreamWriter(Path.Combine(path, filename), false, Encoding.ASCII);
            sw.Write(data.ToString());
            sw.Flush();
            sw.Close();
        }

        public static void SaveToFile(string filename, string path, ComplexNumber[] Vect)
        {
            string filename_full = Path.Combine(path, filename);

            StringBuilder sb = new StringBuilder();
            for (int n = 0; n < Vect.Length; n++)
            {
                // Each element becomes one line holding the real and imaginary parts separated by
                // a tab. Both use 16-digit exponent form with invariant culture, so the decimal
                // separator does not depend on the machine's locale, and each line ends in CRLF.
                sb.Append(Vect[n].Real.ToString("E16", CultureInfo.InvariantCulture) + "\t" +
                    Vect[n].Imag.ToString("E16", CultureInfo.InvariantCulture) + "\r\n");
            }
            using StreamWriter sw = new StreamWriter(filename_full, false, Encoding.ASCII);
            sw.Write(sb.ToString());
            sw.Flush();
            sw.Close();
        }

        public static void SaveToFile(string filenameprefix, string path, ComplexMatrix Mat)
        {
            // A matrix goes to two files named from the prefix with Re.dat and Im.dat appended.
            // The first string builder from MatrixToString is written to the Re file and the
            // second to the Im file.
            string filenameReal = Path.Combine(path, filenameprefix + "Re.dat");
            string filenameImag = Path.Combine(path, filenameprefix + "Im.dat");
            StringBuilder[] sb = ComplexMatrixMath.MatrixToString(Mat, "E16");

            using (StreamWriter sr = new StreamWriter(filenameReal, false, Encoding.ASCII))

            {
                sr.Write(sb[0].ToString());
                sr.Flush();
                sr.Close();
            }

            using StreamWriter si = new StreamWriter(filenameImag, false, Encoding.ASCII);
            si.Write(sb[1].ToString());
            si.Flush();
            si.Close();
        }
    }
}

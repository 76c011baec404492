/*
 * Produces a UTC timestamp string for file names: year, month, day, hour, minute and second joined
 * by hyphens, with a trailing Z. Every field except the year is zero-padded to two digits, and
 * calls within the same second return the same text.
 */
namespace Gardezo.Platform;

using System;
using System.Text;

public class DateTimeFilename
{
    public static string Now
    {
        get
        {
            DateTime now = DateTime.UtcNow;
            StringBuilder stb = new StringBuilder();

            stb.Append(string.Format("{0}", now.Year));
            stb.Append("-");
            stb.Append(String.Format("{0:00}", now.Month));
            stb.Append("-");
            stb.Append(string.Format("{0:00}", now.Day));
            stb.Append("-");
            stb.Append(string.Format("{0:00}", now.Hour));
            stb.Append("-");
            stb.Append(string.Format("{0:00}", now.Minute));
            stb.Append("-");
            stb.Append(string.Format("{0:00}", now.Second));
            stb.Append("Z");

            return stb.ToString();
        }
    }
}

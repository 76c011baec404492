using System;
using System.Text.RegularExpressions;

namespace Gardezo.Platform
{
    /// <summary>
    /// Reads analyser firmware versions: the first number with two to four parts in the text
    /// becomes a Version. The parts are separated by dots ("1.4.10", "iVA 2.1") or, in firmware
    /// file names whose dots would read as folders, by underscores ("1_4_10.bin").
    /// </summary>
    public static class FirmwareInfo
    {
        public static Version ParseIvaVersion(string text)
        {
            var match = Regex.Match(text ?? string.Empty, @"\d+([._]\d+){1,3}");
            if (!match.Success)
            {
                throw new FormatException($"No firmware version in '{text}'.");
            }
            return Version.Parse(match.Value.Replace('_', '.'));
        }
    }
}

/*
 * Provides string hashing: an uppercase hex MD5 digest, and a 32-bit hash whose value does not
 * vary between processes.
 */
using System.Security.Cryptography;

namespace Gardezo.Platform.Extensions;

public static class StringExtensions
{
    public static string Md5Hash(this string s)
    {
        using (var md5 = MD5.Create())
        {
            // Characters outside ASCII are encoded as '?', so strings that differ only in those
            // characters hash the same. The output is 32 hex digits.
            return string.Join("", md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(s)).Select(x => x.ToString("X2")));
        }
    }

    public static int GetStableHashCode(this string s)
    {
        int hash1 = 5381;
        int hash2 = hash1;
        // Even-indexed characters feed hash1 and odd-indexed ones feed hash2. The loop stops at
        // the end of the string or at the first '\0'.
        for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
        {
            hash1 = ((hash1 << 5) + hash1) ^ s[i];
            if (i == s.Length - 1 || s[i + 1] == '\0')
                break;
            hash2 = ((hash2 << 5) + hash2) ^ s[i + 1];
        }
        // Overflow wraps because the arithmetic runs in the default unchecked context.
        return (hash1 + (hash2 * 1566083941));
    }
}

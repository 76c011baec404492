/*
 * Maps a culture to an NGettext catalogue built from a .po resource in the given assembly and
 * translates text with it. GetCatalog walks the culture's parent chain, asking FindResource for a
 * matching resource name, and falls back to the default culture. It caches the result per culture
 * name, so each culture's resource is parsed at most once per manager. Load hands the resource
 * stream to PoLoader, which parses the .po text line by line into the catalogue's translation
 * table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using NGettext;
using NGettext.Loaders;

namespace Gardezo.GettextSharp
{
    /// <summary>
    /// Translates through the gettext (.po) catalogues embedded in an assembly. A catalogue is
    /// found by its resource name: the path (folders joined with dots) and the file format with
    /// {{culture}} and {{name}} filled in, e.g. "Resources" + "{{culture}}.{{name}}.po" gives
    /// "...Resources.de.Strings.po". A culture without a catalogue falls back to its parent
    /// cultures, then to the default culture; text with no translation is returned as it is.
    /// </summary>
    public class CatalogManager
    {
        private readonly string m_name;
        private readonly Assembly m_assembly;
        private readonly string m_path;
        private readonly string m_fileFormat;
        private readonly string m_defaultCulture;
        /// <summary>
        /// Keyed by CultureInfo.Name, which is empty for the invariant culture.
        /// </summary>
        private readonly ConcurrentDictionary<string, ICatalog> m_catalogs = new ConcurrentDictionary<string, ICatalog>();

        public CatalogManager(string name, Assembly assembly, string path, string fileFormat, string defaultCulture)
        {
            m_name = name;
            m_assembly = assembly;
            m_path = path;
            m_fileFormat = fileFormat;
            m_defaultCulture = defaultCulture;
        }

        /// <summary>
        /// True when the culture, one of its parents or the default culture's language has a
        /// catalogue.
        /// </summary>
        public bool IsSupportedCulture(CultureInfo culture)
        {
            // The walk stops at the invariant culture, whose name is empty, so de-AT checks de-AT
            // and then de, and never the root.
            for (var c = culture; c != null && c.Name != ""; c = c.Parent)
            {
                if (c.Name == m_defaultCulture || FindResource(c.Name) != null)
                    return true;
            }
            return false;
        }

        public string GetString(CultureInfo culture, string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            // A null culture becomes the invariant culture, whose name is empty, so GetCatalog
            // skips the parent walk and goes straight to the default culture's catalogue.
            return GetCatalog(culture ?? CultureInfo.InvariantCulture).GetString(text);
        }

        private ICatalog GetCatalog(CultureInfo culture)
        {
            // GetOrAdd may run the factory more than once when two threads ask for the same
            // culture together, but only one catalogue is kept.
            return m_catalogs.GetOrAdd(culture.Name, _ =>
            {
                for (var c = culture; c != null && c.Name != ""; c = c.Parent)
                {
                    string resource = FindResource(c.Name);
                    if (resource != null)
                        return Load(resource, c);
                }
                // Used when neither the culture nor any parent has a resource; if the default
                // culture's resource is also missing, an empty catalogue leaves every text
                // untranslated.
                string fallback = FindResource(m_defaultCulture);
                return fallback != null ? Load(fallback, new CultureInfo(m_defaultCulture)) : new Catalog(culture);
            });
        }

        private string FindResource(string cultureName)
        {
            // For example, format "{{culture}}.{{name}}.po", name "Strings" and culture "de" give
            // "de.Strings.po", and path "Resources/Po" then gives the suffix
            // ".Resources.Po.de.Strings.po".
            string file = m_fileFormat.Replace("{{culture}}", cultureName).Replace("{{name}}", m_name);
            string suffix = "." + (string.IsNullOrEmpty(m_path) ? "" : m_path.Replace('/', '.').Replace('\\', '.') + ".") + file;
            // Names are compared ignoring case, and the first match in the assembly's resource
            // list wins; a resource named exactly the file name also matches.
            return m_assembly.GetManifestResourceNames()
                .FirstOrDefault(r => r.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) || r.Equals(file, StringComparison.OrdinalIgnoreCase));
        }

        private Catalog Load(string resource, CultureInfo culture)
        {
            // The stream is disposed as soon as the Catalog constructor returns.
            using (Stream stream = m_assembly.GetManifestResourceStream(resource))
                return new Catalog(new PoLoader(stream), culture);
        }

        /// <summary>
        /// Reads the msgid/msgstr pairs of a .po file into an NGettext catalogue. Entries with an
        /// empty or fuzzy translation are left out, so their text stays untranslated.
        /// </summary>
        private class PoLoader : ILoader
        {
            private readonly Stream m_stream;

            public PoLoader(Stream stream)
            {
                m_stream = stream;
            }

            public void Load(Catalog catalog)
            {
                // Holds the state of the entry being read; Flush stores it and resets it before
                // the next entry begins.
                string msgctxt = null, msgid = null, msgidPlural = null;
                var msgstr = new SortedDictionary<int, string>();
                // The keyword that the next quoted continuation line is appended to; it is null
                // between entries, so a stray continuation line there is dropped.
                string current = null;
                int currentIndex = 0;
                bool fuzzy = false;

                void Flush()
                {
                    // The header entry has an empty msgid and is skipped here; an entry is kept
                    // only if at least one msgstr form has text.
                    if (msgid != null && msgid.Length > 0 && !fuzzy && msgstr.Values.Any(s => s.Length > 0))
                    {
                        // A msgctxt is joined to the msgid with NGettext's context separator, so
                        // the same msgid can have a different translation in each context.
                        string key = msgctxt != null ? msgctxt + Catalog.CONTEXT_GLUE + msgid : msgid;
                        // The SortedDictionary returns the forms ordered by index, so msgstr[0],
                        // msgstr[1] and so on become the plural forms in order.
                        catalog.Translations[key] = msgstr.Values.ToArray();
                    }
                    msgctxt = msgid = msgidPlural = null;
                    msgstr.Clear();
                    current = null;
                    fuzzy = false;
                }

                using (var reader = new StreamReader(m_stream, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        // A blank line ends the current entry.
                        if (line.Length == 0)
                        {
                            Flush();
                            continue;
                        }
                        if (line.StartsWith("#"))
                        {
                            // Only a "#," flags comment containing fuzzy marks the entry; every
                            // other comment is ignored.
                            if (line.StartsWith("#,") && line.Contains("fuzzy"))
                                fuzzy = true;
                            continue;
                        }
                        if (line.StartsWith("\""))
                        {
                            string more = Unquote(line);
                            switch (current)
                            {
                                case "msgctxt": msgctxt += more; break;
                                case "msgid": msgid += more; break;
                                case "msgid_plural": msgidPlural += more; break;
                                case "msgstr": msgstr[currentIndex] += more; break;
                            }
                            continue;
                        }

                        int space = line.IndexOf(' ');
                        if (space < 0)
                            continue;
                        string keyword = line.Substring(0, space);
                        string value = Unquote(line.Substring(space + 1).Trim());
                        // A msgctxt always starts a new entry, and so does a msgid unless it comes
                        // right after its own msgctxt, so entries are still split when no blank
                        // line separates them.
                        if (keyword == "msgctxt" || (keyword == "msgid" && current != null && current != "msgctxt"))
                            Flush();
                        if (keyword == "msgctxt") { msgctxt = value; current = keyword; }
                        else if (keyword == "msgid") { msgid = value; current = keyword; }
                        else if (keyword == "msgid_plural") { msgidPlural = value; current = keyword; }
                        else if (keyword.StartsWith("msgstr"))
                        {
                            // "msgstr" gives index 0, while "msgstr[10]" has length 10, so
                            // Substring(7, 2) gives "10".
                            currentIndex = keyword.Length > 6 ? int.Parse(keyword.Substring(7, keyword.Length - 8), CultureInfo.InvariantCulture) : 0;
                            msgstr[currentIndex] = value;
                            current = "msgstr";
                        }
                    }
                }
                // Stores the last entry when the file does not end with a blank line.
                Flush();
            }

            private static string Unquote(string s)
            {
                // Quotes are removed only when the value both starts and ends with one.
                if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
                    s = s.Substring(1, s.Length - 2);
                var sb = new StringBuilder(s.Length);
                for (int i = 0; i < s.Length; i++)
                {
                    if (s[i] == '\\' && i + 1 < s.Length)
                    {
                        char c = s[++i];
                        // \n, \t and \r become control characters; any other escaped character is
                        // kept as itself, so \" gives a quote and \\ gives one backslash.
                        sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c);
                    }
                    else
                        sb.Append(s[i]);
                }
                return sb.ToString();
            }
        }
    }
}

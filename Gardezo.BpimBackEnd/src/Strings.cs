/*
 * Looks up translations of UI strings through one lazily created gettext CatalogManager. Each T
 * overload takes its culture from the argument, then the static Culture, then the thread's UI
 * culture; the overloads with parameters translate the format string first and then fill it in
 * with string.Format.
 */
using System.Globalization;
using System.Reflection;
using System.Threading;
using Gardezo.GettextSharp;

namespace Gardezo.BpimBackEnd
{
    // Wrapper for the gettext catalog manager.
    public class Strings
    {
        const string NAME = "Strings";
        const string PATH = "Strings";
        const string FILE_FORMAT = "{{culture}}.{{name}}.po";
        const string DEFAULT_CULTURE = "en";

        private static CultureInfo m_culture = null;
        private static CatalogManager m_catalogManager = null;

        private static object m_lock = new object();

        public static CatalogManager Manager
        {
            get
            {
                // Double-checked creation builds the manager only once, even when several threads
                // ask for it at the same time.
                if (m_catalogManager == null)
                {
                    lock (m_lock)
                    {
                        if (m_catalogManager == null)
                        {
                            m_catalogManager =
                                new CatalogManager(NAME, Assembly.GetExecutingAssembly(), PATH, FILE_FORMAT, DEFAULT_CULTURE);
                                
                        }
                    }
                }
                return m_catalogManager;
            }
        }

        public static CultureInfo Culture
        {
            get { return m_culture; }
            set { m_culture = value; }
        }

        public static string T(string t)
        {
            return T(null, t);
        }

        public static string T(CultureInfo culture, string t)
        {
            // Null or empty input is returned as is, without touching the catalog.
            if (string.IsNullOrEmpty(t)) { return t; }

            return Manager.GetString(culture ?? m_culture ?? Thread.CurrentThread.CurrentUICulture, t);
        }


        public static string T(string t, params object[] parameters)
        {
            return T(null, t, parameters);
        }

        public static string T(CultureInfo culture, string t, params object[] parameters)
        {
            if (string.IsNullOrEmpty(t)) { return t; }

            // The translated text becomes the format string, so its placeholders must match the
            // parameters; T("{0} files", 3) formats whatever the catalog returns for "{0} files".
            return string.Format(T(culture, t), parameters);
        }

        public static string M(string t)
        {
            // Mark important string for translation.
            return t;
        }
    }
}

/*
 * Translates UI strings through a lazily built catalog manager that reads po resources named
 * "Strings" under "Resources", with "en" as the default culture. The formatting overloads
 * translate the template first and then apply String.Format. The culture falls back from the
 * argument, to the static Culture, to the current thread's UI culture.
 */
using Gardezo.GettextSharp;
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace Gardezo.Report {
    public class Strings {
        private const string NAME = "Strings";
        private const string PATH = "Resources";
        private const string FILE_FORMAT = "{{culture}}.{{name}}.po";
        private const string DEFAULT_CULTURE = "en";
        private static CultureInfo m_culture;
        private static CatalogManager m_catalogManager;
        
        /// <summary>
        /// Double-checked locking builds the manager once; the inner check stops a thread that
        /// waited on the lock from building a second one.
        /// </summary>
        public static CatalogManager Manager {
            get {
                if(m_catalogManager == null) {
                    lock (m_lock) {
                        if (m_catalogManager == null) {
                            m_catalogManager = new CatalogManager(NAME, Assembly.GetExecutingAssembly(), PATH, FILE_FORMAT, DEFAULT_CULTURE);
                        }
                    }
                }
                return m_catalogManager;
            }
        }
        public static CultureInfo Culture {
            get {
                return m_culture;
            }
            set {
                m_culture = value;
            }
        }
        
        public static string T(string t) {
            return T(null, t);
        }

        /// <summary>
        /// Null or empty input is returned as is without touching Manager, so such calls never
        /// build the catalog manager.
        /// </summary>
        public static string T(CultureInfo culture, string t) {
            if (String.IsNullOrEmpty(t)) {
                return t;
            }
            return Manager.GetString(culture ?? m_culture ?? Thread.CurrentThread.CurrentUICulture, t);
        }

        public static string T(string t, params object[] parameters) {
            return T(null, t, parameters);
        }

        /// <summary>
        /// Translation happens before formatting, so placeholders such as {0} must survive in the
        /// translated text; T("{0} items", 3) formats the translated template with 3.
        /// </summary>
        public static string T(CultureInfo culture, string t, params object[] parameters) {
            if (String.IsNullOrEmpty(t)) {
                return t;
            }
            return String.Format(T(culture, t), parameters);
        }

        /// <summary>
        /// Returns t unchanged, with no catalog lookup.
        /// </summary>
        public static string M(string t)
        {
            return t;
        }

        /// <summary>
        /// Static field initializers run before static members are first used, so m_lock is set
        /// before Manager locks on it.
        /// </summary>
        private static object m_lock = new object();
    }
}

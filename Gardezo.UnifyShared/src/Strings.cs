/*
 * Translation front end over a gettext catalog manager. T looks a string up for a culture and can
 * then format it with arguments, while M returns its argument unchanged so the text is marked for
 * extraction. The catalog manager is created on the first read of Manager, with a lock, from this
 * assembly and the constants below.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Gardezo.GettextSharp;

namespace Gardezo.UnifyShared
{
    public class Strings
    {
        private const string Name = "Strings";
        private const string Path = "Strings";
        /// <summary>
        /// The doubled braces stay as written, since this string never passes through string.Format
        /// here.
        /// </summary>
        private const string FileFormat = "{{culture}}.{{name}}.po";
        private const string DefaultCulture = "en";

        private static object m_lock = new object();

        private static CultureInfo m_culture;

        private static CatalogManager m_catalogManager;
        public static CatalogManager Manager
        {
            get
            {
                if (m_catalogManager == null)
                {
                    lock (m_lock)
                    {
                        // The second null check inside the lock stops two threads that both saw
                        // null from each creating a manager.
                        if (m_catalogManager == null)
                        {
#pragma warning disable IL2026 // Members marked with RequiresUnreferencedCodeAttribute can break when doing trimming. No message specified.
                            m_catalogManager = new CatalogManager(Name, Assembly.GetExecutingAssembly(), Path, FileFormat, DefaultCulture);
#pragma warning restore IL2026 // Members marked with RequiresUnreferencedCodeAttribute can break when doing trimming. No message specified.
                        }
                    }
                }

                return m_catalogManager;
            }
        }

        /// <summary>
        /// A plain static field with no lock, shared by every caller of T.
        /// </summary>
        public static CultureInfo Culture { get { return m_culture; } set { m_culture = value; } }

        public static string T(string t)
        {
            return T(null, t);
        }

        public static string T(CultureInfo culture, string t)
        {
            // Null or empty text comes back as is without touching Manager, so it never causes the
            // catalog to load.
            if (string.IsNullOrEmpty(t))
                return t;

            // The culture falls back from the argument, to the Culture property, to the current UI
            // culture.
            return Manager.GetString(culture ?? m_culture ?? CultureInfo.CurrentUICulture, t);
        }

        public static string T(string t, params object[] parameters)
        {
            return T(null, t, parameters);
        }

        public static string T(CultureInfo culture, string t, params object[] parameters)
        {
            if (string.IsNullOrEmpty(t))
                return t;

            // The translated text, not the source, is the format string, so a translation must
            // keep the same {0}-style placeholders.
            return string.Format(T(culture, t), parameters);
        }

        // <summary>
        // Marks t for translation without translating it.
        // </summary>
        // <returns>The parameter itself.</returns>
        // <param name="t">The string to mark for lazy source language file generation.</param>
        public static string M(string t)
        {
            return t;
        }
    }


}

/*
 * Reports company, product and version strings taken from an assembly's attributes, using the
 * entry assembly unless another one is set. Company, Title and Version are worked out on first
 * read and cached in static fields, with any failure cached as an empty string, so setting
 * Assembly afterwards does not change them. VersionInfo and InformationalVersion are worked out
 * again on every read.
 */
using System;
using System.Reflection;

namespace Gardezo.Platform
{
    /// <summary>
    /// The SoftwareInfo class provides information about .NET assemblies.
    /// </summary>
    public class SoftwareInfo
    {
        #region Properties

        // The entry assembly
        private static Assembly m_assembly;
        public static Assembly Assembly
        {
            // Falls back to the entry assembly and caches it. That can be null when called from
            // unmanaged code, which leaves the field null so the next read tries again.
            get { var a = m_assembly ?? Assembly.GetEntryAssembly(); m_assembly = a; return a; }
            set { m_assembly = value; }
        }

        private static string m_company;
        public static string Company
        {
            get
            {
                if (m_company == null)
                {
                    try
                    {
                        // A missing attribute yields null and the member access throws. That case,
                        // or a null Assembly, is caught and cached as an empty string.
                        m_company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly, typeof(AssemblyCompanyAttribute))).Company;
                    }
                    catch (Exception)
                    {
                        m_company = "";
                    }
                }
                return m_company;
            }
        }

        private static string m_title;
        public static string Title
        {
            get
            {
                if (m_title == null)
                {
                    try
                    {
                        // Reads the product attribute; a failure gives the same empty-string
                        // fallback.
                        m_title = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly, typeof(AssemblyProductAttribute))).Product;
                    }
                    catch (Exception)
                    {
                        m_title = "";
                    }
                }
                return m_title;
            }
        }

        /// <summary>
        /// Always false, so VersionInfo drops the revision number.
        /// </summary>
        public static bool IsBetaVersion => false;

        public static Version VersionInfo
        {
            get
            {
                Version v = Assembly.GetName().Version;
                if (!IsBetaVersion)
                    return new Version(v.Major, v.Minor, v.Build);
                else
                    return v;
            }
        }

        private static string m_version;
        public static string Version
        {
            get
            {
                if (m_version == null)
                {
                    try
                    {
                        var v = VersionInfo;
                        // A null Assembly throws inside VersionInfo, and that is cached as an
                        // empty string.
                        m_version = $"{v.Major}.{v.Minor}.{v.Build}";
                    }
                    catch (Exception)
                    {
                        m_version = "";
                    }
                }
                return m_version;
            }
        }

        public static string InformationalVersion
        {
            get
            {
                // Not cached; returns null when the attribute is absent.
                var attribute = Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                return attribute?.InformationalVersion;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Get the title and version string
        /// </summary>
        public static string GetText()
        {
            // An empty part leaves two adjacent spaces in the result.
            return $"{Company} {Title} {Version}";
        }
        #endregion
    }
}

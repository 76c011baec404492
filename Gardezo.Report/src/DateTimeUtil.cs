/*
 * Loads a time zone database embedded in the assembly and resolves zone IDs against it, first as
 * given and then through the database's Windows name mapping. The static constructor reads the
 * first manifest resource whose name ends in ".nzd" into a source and a caching provider, and
 * GetTimeZoneFromID shares both for every lookup.
 */
using System;
using NodaTime;
using NodaTime.Extensions;
using NodaTime.TimeZones;
using System.Reflection;
using System.IO;

namespace Gardezo.Report {
    public class DateTimeUtil {
        private static DateTimeZoneCache m_tzProvider;
        private static TzdbDateTimeZoneSource m_tzSource;

        static DateTimeUtil() {
            string[] names = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            string zone_name = "";
            foreach (string name in names) {
                if (name.EndsWith(".nzd")) {
                    zone_name = name;
                    break;
                }
            }

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(zone_name)) {
                m_tzSource = TzdbDateTimeZoneSource.FromStream(stream);
                m_tzProvider = new DateTimeZoneCache(m_tzSource);
            }
        }

        /// <summary>
        /// Tries id as a zone ID first; if the provider does not know it, id is treated as a
        /// Windows zone name and its mapped zone ID is resolved instead. Returns null when neither
        /// lookup finds a zone.
        /// </summary>
        public static DateTimeZone GetTimeZoneFromID(string id) {
            DateTimeZone res = null;
            if ((res = m_tzProvider.GetZoneOrNull(id)) != null) {
                return res;
            }

            string mappedID = null;
            // TryGetValue leaves mappedID null when id has no mapping, so the null check below
            // covers the unmapped case.
            m_tzSource.WindowsMapping.PrimaryMapping.TryGetValue(id, out mappedID);
            if (mappedID != null) {
                if ((res = m_tzProvider.GetZoneOrNull(mappedID)) != null) {
                    return res;
                }
            }

            return null;
        }
    }
}

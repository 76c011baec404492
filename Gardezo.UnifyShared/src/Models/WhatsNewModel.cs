/*
 * Describes a what's-new entry (its name, the version it first appeared in, and its images) and
 * filters lists of entries by release, comparing only major and minor numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.UnifyShared.Models
{
    public class WhatsNewModel
    {
        public WhatsNewModel(string name, Version firstVersion, string[] images)
        {
            Name = name;
            FirstVersion = firstVersion;
            // A null image array throws ArgumentException; an empty one is accepted.
            Images = images ?? throw new ArgumentException();
        }

        public string Name { get; }

        public Version FirstVersion { get; }
        public string[] Images { get; }

        public override string ToString()
        {
            return Name;
        }
    }

    public static class WhatsNewModelExtensions
    {
        public static IEnumerable<string> GetImages(this IEnumerable<WhatsNewModel> items)
        {
            // A null sequence yields no images rather than throwing.
            return items?.Where(i => i.Images != null).SelectMany(i => i.Images) ?? Enumerable.Empty<string>();
        }

        public static IEnumerable<WhatsNewModel> WhatsNewInRelease(
            this IEnumerable<WhatsNewModel> items,
            uint major,
            uint minor)
        {
            return items?.Where(i => i.FirstVersion.Major == major && i.FirstVersion.Minor == minor) ??
                   Enumerable.Empty<WhatsNewModel>();
        }

        public static IEnumerable<WhatsNewModel> WhatsNewSinceRelease(
            this IEnumerable<WhatsNewModel> items,
            uint major,
            uint minor)
        {
            // Keeps entries from a strictly later release. Since 2.3, entries first in 2.4 or 3.0
            // are kept, while 2.3.5 is not, because build numbers are ignored.
            return items?.Where(i =>
                        i.FirstVersion.Major > major ||
                        (i.FirstVersion.Major == major && i.FirstVersion.Minor > minor)) ??
                   Enumerable.Empty<WhatsNewModel>();
        }
    }
}

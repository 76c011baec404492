/*
 * Indexes embedded XML configuration resources by configuration name and numeric version. Both
 * properties scan their own directory under the shared resource provider and rebuild the index on
 * every read.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Gardezo.Platform.Resources;

using Newtonsoft.Json;

namespace Gardezo.IpaCommon
{
   public static class IpaResources
   {
      public static IResourceProvider ResourceProvider =
         new EmbeddedResourceProvider(typeof(IpaResources).Assembly, "Gardezo.IpaCommon");

      public static SortedList<string, SortedList<int, string>> CoreFiles
      {
         get
         {
            return GetConfigurationFiles(
               ResourceProvider, Path.Combine("Configuration", "Core"));
         }
      }

      public static SortedList<string, SortedList<int, string>> StateFiles
      {
         get
         {
            return GetConfigurationFiles(
               ResourceProvider, Path.Combine("Configuration", "State"));
         }
      }

      private static SortedList<string, SortedList<int, string>> GetConfigurationFiles(IResourceProvider resources, string directory)
      {
         var sl = new SortedList<string, SortedList<int, string>>();

         foreach (var file in resources.GetFiles(directory))
         {
            // A name such as "Core-Main-3.xml" yields config "Core-Main" and version 3; names
            // without exactly one match are skipped.
            var matches = Regex.Matches(Path.GetFileName(file), @"([^-]+-[^-]+)-(\d+)\.xml");
            if (matches.Count == 1)
            {
               var cfg = matches[0].Groups[1].Value;
               var ver = int.Parse(matches[0].Groups[2].Value);
               if (!sl.TryGetValue(cfg, out var vl))
               {
                  vl = new SortedList<int, string>();
                  sl.Add(cfg, vl);
               }
               // Versions sort ascending within each config, so the last entry is the highest; a
               // repeated version for one config makes Add throw.
               vl.Add(ver, file);
            }
         }

         return sl;
      }
   }
}

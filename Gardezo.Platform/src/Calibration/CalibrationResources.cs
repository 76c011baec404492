/*
 * Finds and loads calibration kits stored as directories under a resource root, with one folder
 * per standard enum type. The embedded variants build a provider over this assembly's resources
 * and a root of Calibration/CalKits/<standard type name>, then pass both to the provider-based
 * methods. A kit is known by a display name read from its directory's info.json, or by the
 * directory name when that fails. Loading by name therefore scans every kit directory and compares
 * these names. Only OslStandard and FiveCalStandard are accepted as standard types, and only
 * MeasuredCalKit can actually be loaded.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;

using Gardezo.Platform.Resources;

using Newtonsoft.Json.Linq;

namespace Gardezo.Platform.Calibration
{
    public static class CalibrationResources
    {
        public static IEnumerable<string> ListEmbeddedCalKits<T>()
		{
            EmbeddedResourceProvider provider = new EmbeddedResourceProvider(typeof(CalibrationResources).Assembly, "Gardezo.Platform");
            // The kit folder is picked by the standard type's simple name, e.g. OslStandard gives
            // Calibration/CalKits/OslStandard.
            string root = Path.Combine("Calibration", "CalKits", typeof(T).Name);
            return ListCalKits<T>(provider, root);
		}

		public static IEnumerable<string> ListCalKits<T>(IResourceProvider provider, string root)
        {
            // The type check runs when the method is called, so an unsupported T throws even if
            // the result is never enumerated.
            Type[] supportedCalKitTypes = new Type[] { typeof(OslStandard), typeof(FiveCalStandard) };
			if (supportedCalKitTypes.Contains(typeof(T)))
            {
                // Select is deferred: GetCalKitName runs, and can throw, only as the caller
                // enumerates the names, one info.json read per directory.
                return provider.GetDirectories(root).Select(p => GetCalKitName(provider, p));
            }
            else
            {
                throw new ArgumentException("Type " + typeof(T).Name + " is not a supported calibration standard");
            }
        }

        public static T LoadEmbeddedCalKit<T, U>(string name) where T : ICalKit<U>
		{
            EmbeddedResourceProvider provider = new EmbeddedResourceProvider(typeof(CalibrationResources).Assembly, "Gardezo.Platform");
            string root = Path.Combine("Calibration", "CalKits", typeof(U).Name);
            return LoadCalKit<T, U>(provider, root, name);
		}

		public static T LoadCalKit<T, U>(IResourceProvider provider, string root, string name) where T : ICalKit<U>
        {
            // T is compared by exact type, so a subclass of MeasuredCalKit<U> falls through to the
            // unsupported-kit exception.
            if (typeof(T) == typeof(MeasuredCalKit<U>))
            {
                Type[] supportedCalKitTypes = new Type[] { typeof(OslStandard), typeof(FiveCalStandard) };
			    if (supportedCalKitTypes.Contains(typeof(U)))
			    {
					MeasuredCalKit<U> kit = new MeasuredCalKit<U>();
                    // SearchForCalKit yields null when no kit carries the requested name, and that
                    // null is passed straight to Read.
                    string directory = SearchForCalKit(provider, Path.Combine(root), name);
                    kit.Read(provider, directory);
                    // The cast goes through object because MeasuredCalKit<U> cannot be converted
                    // to the type parameter T directly; the exact-type test above makes it
                    // succeed.
                    return (T)(object)kit;
				}
				else
				{
                    throw new ArgumentException("Unknown cal standard type " + typeof(U).Name);
				}
            }
            else if (typeof(T) == typeof(ModelledCalKit))
            {
                throw new NotImplementedException("Modelled cal kits have not been fully implemented yet");
			}
			else
            {
                throw new ArgumentException("Type " + typeof(T).Name + " is not a supported calibration kit");
            }
        }

        /// <summary>
        /// Resolves a kit's display name: the non-empty "name" string in root/info.json if that
        /// file can be read and parsed, otherwise the last segment of root.
        /// </summary>
        private static string GetCalKitName(IResourceProvider provider, string root)
        {
            if (!provider.DirectoryExists(root))
            {
                throw new ArgumentException("No calibration exists at location " + root);
            }

            string info = Path.Combine(root, "info.json");
            if (provider.FileExists(info))
            {
                // Any failure in opening, reading or parsing, including malformed JSON or a "name"
                // value that cannot be cast to a string, is swallowed so the directory-name
                // fallback applies.
                try
                {
                    using (var stream = provider.GetStream(info, FileMode.Open, FileAccess.Read))
                    {
                        using (var reader = new StreamReader(stream))
						{
                            string data = reader.ReadToEnd();
						    string name = (string)JObject.Parse(data)["name"];
						    if (!String.IsNullOrEmpty(name))
                            {
                                return name;
						    }
                        }
					}
                }
                catch { }
            }
            // Example: root Calibration/CalKits/OslStandard/KitA with no usable info.json gives
            // KitA.
            return new DirectoryInfo(root).Name;
        }

        /// <summary>
        /// Returns the first directory, in provider order, whose resolved name equals name under
        /// case-sensitive ordinal comparison, or null if none does; each candidate's info.json is
        /// opened along the way.
        /// </summary>
        private static string SearchForCalKit(IResourceProvider provider, string root, string name)
        {
            string[] calKitLocations = provider.GetDirectories(root).ToArray();
            foreach (string path in calKitLocations)
            {
                if (GetCalKitName(provider, path) == name)
                {
                    return path;
                }
            }
            return null;
        }
    }
}

/*
 * Holds a measured calibration kit: for each member of the enum T, a frequency-sorted table of
 * reflection coefficients read from a Touchstone file named after that member. Read must run
 * before GetReflectionCoefficient. It clears the tables, loads one file per enum value and takes
 * the creation time from the first "created" metadata entry that parses. Lookups then interpolate
 * between the stored frequency points.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;

using Gardezo.Platform.Resources;

namespace Gardezo.Platform.Calibration
{
    public class MeasuredCalKit<T> : ICalKit<T>
    {
        /// <summary>
        /// Keyed by standard; each SortedList orders its frequency keys ascending, so Keys and
        /// Values come out in matching frequency order.
        /// </summary>
        private Dictionary<T, SortedList<double, ComplexNumber>> m_reflectionCoefficients = new Dictionary<T, SortedList<double, ComplexNumber >>();
        
        public MeasuredCalKit()
        {
            // The enum requirement is checked at run time since T has no constraint; Read needs
            // Enum.GetValues(typeof(T)).
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type"); 
            }
        }

        public string Identifier { get; private set; }
        public DateTime? Created { get; private set; }

        public ComplexNumber GetReflectionCoefficient(T standard, double frequency_kHz)
        {
            // An empty table means Read has not completed any file. If Read stopped partway, a
            // standard missing from the table makes the indexer below throw KeyNotFoundException.
            if (m_reflectionCoefficients.Count == 0)
            {
                throw new InvalidOperationException("Calibration kit not loaded");
            }
            // Keys and values are copied into fresh lists on every call, in ascending frequency
            // order.
            List<double> frequencies = m_reflectionCoefficients[standard].Keys.ToList();
            List<ComplexNumber> values = m_reflectionCoefficients[standard].Values.ToList();

            return ComplexMath.Interpolate(frequency_kHz, frequencies, values);
        }

        public void Read(IResourceProvider resourceProvider, string directory)
        {
            if (!resourceProvider.DirectoryExists(directory))
            {
                throw new DirectoryNotFoundException(directory);
            }

            m_reflectionCoefficients.Clear();
            Identifier = Path.GetDirectoryName(directory);
            // Every enum value needs its own file, e.g. OslStandard.Open needs Open.s1p in the
            // directory; one missing file aborts Read with the tables partly filled.
            foreach (T standard in Enum.GetValues(typeof(T)))
            {
                var filename = $"{standard}.s1p";
                var path = Path.Combine(directory, filename);
                if (!resourceProvider.FileExists(path))
                {
                    throw new FileNotFoundException($"Failed to find touchstone file", path);
                }

                var file = new TouchstoneFile();
                using (var stream = resourceProvider.GetStream(path, FileMode.Open, FileAccess.Read))
                {
                    file.Read(path, stream);
                }

                // Only the first parsable "created" value, matched case-insensitively, is kept. An
                // unparsable value is logged and Created stays null, so later files are still
                // searched.
                if (!Created.HasValue)
                {
                    foreach (var option in file.Metadata)
                    {
                        if ("created" == option.Key.ToLower())
                        {
                            try
                            {
                                Created = DateTime.Parse(option.Value);
                                break;
                            }
                            catch (Exception)
                            {
                                Console.WriteLine("Failed to parse \"Created\" DateTime ({0}) in file \"{1}\"", option.Value, path);
                                break;
                            }
                        }
                    }
                }

                // Copying file.Data into a SortedList orders the points by frequency key.
                m_reflectionCoefficients[standard] = new SortedList<double, ComplexNumber>(file.Data);
            }
        }
    }
}

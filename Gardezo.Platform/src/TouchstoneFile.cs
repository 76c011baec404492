/*
 * Parses a one-port Touchstone file into complex values sorted by frequency. Read takes the port
 * count from the .sNp extension and then reads the text in three stages: optional '!!' metadata
 * lines, the '#' option line (frequency unit, parameter type, data format, reference resistance),
 * and data rows. Each row becomes a real/imaginary pair keyed by its frequency in kHz. Ports,
 * Resistance, ParameterType and Data are set only after the whole file parses, while Metadata
 * fills as lines are read. Every failure surfaces as a TouchstoneFileException.
 */
using System.Text.RegularExpressions;

namespace Gardezo.Platform
{
	public class TouchstoneFile
	{
		public int Ports { get; private set; }
		public double Resistance { get; private set; }
		public string ParameterType { get; private set; }
		public Dictionary<string, string> Metadata = [];
		public SortedList<double, ComplexNumber> Data = [];

		public static readonly List<string> FREQUENCY_UNITS = ["GHZ", "MHZ", "KHZ", "HZ"];
		public static readonly List<string> PARAMETER_TYPES = ["S", "Y", "Z", "H", "G"];
		public static readonly List<string> FORMATS = ["DB", "MA", "RI"];
		private static char[] WHITESPACE_DELIMS = [' ', '\t'];

		public TouchstoneFile()
		{
		}

		public TouchstoneFile(string filename)
		{
			Read(filename);
		}

		public static bool IsTouchstoneFile(string filename)
		{
			// This checks the name, not the contents: 'filter.s1p' and 'X.S2P' match, and 'a.s10p'
			// does not.
			return Regex.IsMatch(filename, @"\.[sS]\d[pP]$");
		}

		public void Read(string fileName)
		{
			using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
			Read(fileName, stream);
		}

		/// <summary>
		/// fileName is used only for its extension; the text comes from stream, which the
		/// StreamReader below disposes.
		/// </summary>
		public void Read(string fileName, System.IO.Stream stream)
		{
			int ports = 1;
			string frequencyUnit = FREQUENCY_UNITS[0];
			string parameterType = PARAMETER_TYPES[0];
			string format = FORMATS[0];
			double resistance = 50.0;
			SortedList<double, ComplexNumber> data = [];

			MatchCollection matches = Regex.Matches(fileName, @"\.[sS](\d)[pP]$");
			if (matches.Count == 0)
			{
				throw new TouchstoneFileException(TouchstoneFileException.ExceptionType.InvalidExtension);
			}
			ports = Convert.ToInt32(matches[0].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
			// Only one-port files are read, so each data row holds exactly one frequency and one
			// complex value.
			if (ports != 1)
			{
				throw new TouchstoneFileException(TouchstoneFileException.ExceptionType.UnsupportedNumPorts, ports.ToString());
			}

			try
			{
				using StreamReader sr = new StreamReader(stream);
				string? line = sr.ReadLine();

				// Before the option line, only '!!' lines are used, e.g. '!! Key=Value;
				// Other=Value'; other lines are skipped.
				while (line != null && !line.StartsWith('#'))
				{
					// Metadata
					int commentIndex = line.IndexOf("!!");
					if (commentIndex >= 0)
					{
						// A pair is dropped if it does not split into exactly two parts on '=' or
						// if its key is blank; keys are trimmed, values are not, and a repeated
						// key keeps its last value.
						foreach (var pairParts in line.Substring(commentIndex + 2).Trim().Split(';')
							.Where(pair => !string.IsNullOrWhiteSpace(pair))
							.Select(pair => new { pair, tokens = pair.Split('=') })
							.Where(a => a.tokens.Length == 2 && !string.IsNullOrWhiteSpace(a.tokens[0]))
							.Select(a => new { Key = a.tokens[0].Trim(), Value = a.tokens[1] }))
						{
							Metadata[pairParts.Key] = pairParts.Value;
						}
					}
					line = sr.ReadLine();
				}

				// Reaching the end before any '#' line means the option line is missing.
				if (line == null)
				{
					throw new TouchstoneFileException(TouchstoneFileException.ExceptionType.CorruptHeader);
				}

				// Drops the '#' and splits on spaces and tabs, so '# MHz S RI R 75' gives MHZ, S,
				// RI, R, 75; with no tokens, the defaults GHZ, S, DB and 50 stay.
				string[] parts = line.Substring(1).Split(WHITESPACE_DELIMS).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
				for (int i = 0; i < parts.Length; i++)
				{
					var part = parts[i].ToUpper();
					if (FREQUENCY_UNITS.Contains(part))
					{
						frequencyUnit = part;
					}
					else if (PARAMETER_TYPES.Contains(part))
					{
						parameterType = part;
					}
					else if (FORMATS.Contains(part))
					{
						format = part;
					}
					else if (part == "R")
					{
						try
						{
							// ++i consumes the value token so the loop does not read it as an
							// option; a missing or non-numeric token throws.
							resistance = Convert.ToDouble(parts[++i], System.Globalization.CultureInfo.InvariantCulture);
						}
						catch (Exception ex)
						{
							// i has already moved past 'R', so this separates a bad value, which
							// is reported with its text, from 'R' being the last token.
							if (i < parts.Length)
							{
								throw new TouchstoneFileException(TouchstoneFileException.ExceptionType.InvalidResistance, parts[i], ex);
							}
							else
							{
								throw new TouchstoneFileException(TouchstoneFileException.ExceptionType.InvalidResistance, ex);
							}
						}
					}
					else
					{
						throw new TouchstoneFileException(TouchstoneFileException.ExceptionType.InvalidOption, part);
					}
				}
				parts = null;

				// Scales frequencies to kHz: 2.4 GHz becomes 2,400,000 and 500 Hz becomes 0.5.
				var frequencyMultiplier = frequencyUnit switch
				{
					"GHZ" => 1000000.0,
					"MHZ" => 1000.0,
					"KHZ" => 1.0,
					"HZ" => 0.001,
					_ => 1000000.0,
				};

				while ((line = sr.ReadLine()) != null)
				{
					// In data lines a single '!' starts a comment anywhere.
					int commentIndex = line.IndexOf('!');
					if (commentIndex >= 0)
					{
						line = line[..commentIndex];
					}

					var dataParts = line.Split(WHITESPACE_DELIMS).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
					if (dataParts.Length == 0)
					{
						// Skip blank or comment only lines
						continue;
					}
					// Rows with fewer than three values also throw, with this same message.
					if (dataParts.Length != 3)
					{
						throw new TouchstoneFileException(TouchstoneFileException.ExceptionType.InvalidDataFormat, string.Format("Too many data values in one row ({0}). Maximum 3.", dataParts.Length));
					}
					try
					{
						double frequency = Convert.ToDouble(dataParts[0], System.Globalization.CultureInfo.InvariantCulture) * frequencyMultiplier;
						double magnitude = Convert.ToDouble(dataParts[1], System.Globalization.CultureInfo.InvariantCulture);
						double phaseInDegrees = Convert.ToDouble(dataParts[2], System.Globalization.CultureInfo.InvariantCulture);

						// RI rows already hold the real and imaginary parts; MA and DB rows hold a
						// magnitude and an angle in degrees.
						if (format == "RI")
						{
							// SortedList.Add throws on a repeated frequency, and the catch below
							// reports that as InvalidDataFormat.
							data.Add(frequency, new ComplexNumber(magnitude, phaseInDegrees));
						}
						else
						{
							// Converts dB to a linear magnitude: -6 dB gives 10^(-0.3), about
							// 0.501.
							if (format == "DB")
							{
								// Convert dB magnitude to linear
								magnitude = Math.Pow(10, magnitude / 20.0);
							}
							double phaseInRadians = phaseInDegrees * Math.PI / 180.0;
							// Converts polar form to rectangular: magnitude 0.5 at 90 degrees
							// gives about (0, 0.5).
							data.Add(frequency, new ComplexNumber(magnitude * Math.Cos(phaseInRadians), magnitude * Math.Sin(phaseInRadians)));
						}
					}
					catch (Exception ex)
					{
						throw new TouchstoneFileException(TouchstoneFileException.ExceptionType.InvalidDataFormat, ex);
					}
				}
			}
			catch (TouchstoneFileException)
			{
				// Already-specific failures pass through unchanged; anything else, such as an I/O
				// error, becomes ReadFailure.
				throw;
			}
			catch (Exception ex)
			{
				throw new TouchstoneFileException(TouchstoneFileException.ExceptionType.ReadFailure, ex);
			}

			// Assigned only on success, so a failed Read leaves the earlier values in place.
			this.Ports = ports;
			this.Resistance = resistance;
			this.ParameterType = parameterType;
			this.Data = data;
		}
	}

	public class TouchstoneFileException : Exception
	{
		private static readonly Dictionary<ExceptionType, string> MESSAGES = new()
		{
			{ ExceptionType.Unknown, "Unknown exception"},
			{ ExceptionType.InvalidExtension, "Invalid filename extension"},
			{ ExceptionType.UnsupportedNumPorts, "Unsupported number of ports"},
			{ ExceptionType.ReadFailure, "Read failure"},
			{ ExceptionType.CorruptHeader, "Corrupt header information"},
			{ ExceptionType.InvalidOption, "Invalid option"},
			{ ExceptionType.InvalidResistance, "Invalid resistance value"},
			{ ExceptionType.InvalidDataFormat, "Invalid data format"}
		};

		public enum ExceptionType
		{
			Unknown,
			InvalidExtension,
			UnsupportedNumPorts,
			ReadFailure,
			CorruptHeader,
			InvalidOption,
			InvalidResistance,
			InvalidDataFormat,
		}

		public TouchstoneFileException(ExceptionType type)
			: this(type, null, null)
		{
		}

		public TouchstoneFileException(ExceptionType type, Exception? innerException)
			: this(type, null, innerException)
		{
		}

		public TouchstoneFileException(ExceptionType type, string? message)
			: this(type, message, null)
		{
		}

		public TouchstoneFileException(ExceptionType type, string? message, Exception? innerException)
			: base(message, innerException)
		{
			this.Type = type;
		}

		/// <summary>
		/// The exception type.
		/// </summary>
		public ExceptionType Type { get; protected set; }

		public override string Message
		{
			get
			{
				// Message puts the type's text first, e.g. InvalidOption with detail 'XYZ' gives
				// 'Invalid option: XYZ'.
				return MESSAGES.ContainsKey(Type)
					? string.IsNullOrEmpty(base.Message)
						? MESSAGES[Type]
						: string.Format("{0}: {1}", MESSAGES[Type], base.Message)
					: base.Message;
			}
		}
	}
}

/*
 * Converts a list of CsvGroup objects to and from a sectioned text format. Serialize writes a
 * version header, then for each named group a "[[name]]" line, its "[name],value" properties, and
 * its tables as a "[name]" line, a heading row and data rows. Deserialize checks the header
 * version, then walks the lines, trying the group, property and table patterns in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Gardezo.Platform.Csv;

public class CsvUtils
{
	public static readonly string CSV_TAG = "CSV";
	public static readonly string CSV_FORMAT_VERSION = "Gardezo v1.0";

	private static readonly string GROUP_TAG_FORMAT = "[[{0}]]\n";
	private static readonly string PROPERTY_TAG_FORMAT = "[{0}],{1}\n";
	private static readonly string TABLE_TAG_FORMAT = "[{0}]\n";
	/// <summary>
	/// Captures the number after "v", with the product word matched case-insensitively. For
	/// example, "Gardezo v1.0" yields "1.0".
	/// </summary>
	private static readonly Regex regexFormatVersion = new("^[\\s]*(?i:Gardezo)\\sv([0-9]+[\\.]?[0-9]*)[\\s]*$");
	private static readonly Regex regexGroup = new("^\\[\\[([^,]+)\\]\\]$");
	private static readonly Regex regexProperty = new("^\\[([^,]+)\\],([^,]*)$");
	private static readonly Regex regexTable = new("^\\[([^,]+)\\]$");
	private static readonly Regex regexTableData = new("^[^\\[]");

	public static string Serialize(List<CsvGroup> groups)
	{
		// Only the first group may be unnamed. A later unnamed group would get no "[[name]]" line,
		// so its items would read back into the group before it.
		if (groups.Where(g => string.IsNullOrWhiteSpace(g.Name) && g != groups.First()).Any())
		{
			throw new InvalidDataException("All CsvGroups must have a name, except for the first which is optional");
		}

		var csv = new StringBuilder();

		// Insert CSV format line
		csv.AppendFormat(PROPERTY_TAG_FORMAT, CSV_TAG, CSV_FORMAT_VERSION);

		foreach (var g in groups)
		{
			if (!string.IsNullOrWhiteSpace(g.Name))
			{
				csv.AppendLine();
				csv.AppendFormat(GROUP_TAG_FORMAT, g.Name);
			}

			foreach (var item in g.Items)
			{
				if (item is null)
				{
					continue;
				}
				// Fields are joined with bare commas and no quoting, so names, values and cells
				// must not contain commas or line breaks if they are to read back unchanged.
				if (item is CsvProperty p)
				{
					csv.AppendFormat(PROPERTY_TAG_FORMAT, p.Name, p.Value);
				}
				else if (item is CsvTable t)
				{
					csv.AppendFormat(TABLE_TAG_FORMAT, t.Name);

					// Headings as first row
					csv.Append(string.Join(",", t.Columns));
					// AppendLine writes Environment.NewLine while the formats use "\n".
					// Deserialize splits on both and drops empty lines, so the mixed endings read
					// back fine.
					csv.AppendLine();

					// Rows
					foreach (var r in t.Data)
					{
						csv.AppendLine(string.Join(",", r));
					}
				}
				else
				{
					throw new InvalidDataException("Unknown CsvItem type: " + item.GetType().Name);
				}
			}
		}
		return csv.ToString();
	}

	public static List<CsvGroup> Deserialize(string csv)
	{
		string[] lines = csv.Split(["\r", "\n"], StringSplitOptions.RemoveEmptyEntries);

		Match matchProperty = regexProperty.Match(lines[0]);
		if (!matchProperty.Success)
		{
			throw new InvalidDataException("Invalid or corrupt CSV header. Must start with \"[CSV]\"");
		}

		string format_version = matchProperty.Groups[2].Value;
		Match matchFormat = regexFormatVersion.Match(format_version);

		if (!matchFormat.Success) { throw new InvalidDataException($"Unsupported CSV format \"{format_version}\". Latest format: {CSV_FORMAT_VERSION} "); }

		double doc_version = double.Parse(matchFormat.Groups[1].Value, CultureInfo.InvariantCulture);
		double latest_version = double.Parse(regexFormatVersion.Match(CSV_FORMAT_VERSION).Groups[1].Value, CultureInfo.InvariantCulture);

		// Only a version equal to the latest passes. "v1" parses to 1.0 and is accepted, while
		// "v2.0" is newer and "v0.9" older, and both are rejected.
		if (doc_version > latest_version)
		{
			throw new InvalidDataException("CSV file format is newer than current version. Software upgrade required");
		}
		else if (doc_version != latest_version)
		{
			throw new InvalidDataException($"Unsupported file version {doc_version:0.0}. Currently only version {latest_version:0.0} is supported");
		}

		// Index 0 is always an unnamed group. It collects items seen before any "[[name]]" line
		// and stays in the result even if empty.
		List<CsvGroup> groups = [new()];
		CsvGroup? current = null;
		for (var i = 1; i < lines.Length; i++)
		{
			if (string.IsNullOrWhiteSpace(lines[i])) { continue; }

			// Groups are tried first because a "[[name]]" line also matches the table pattern,
			// which would read its name as "[name]".
			var matchGroup = regexGroup.Match(lines[i]);
			if (matchGroup.Success)
			{
				current = new CsvGroup() { Name = matchGroup.Groups[1].Value };
				groups.Add(current);
				continue;
			}

			// A property value may not contain commas, so a line such as "[a],b,c" falls through
			// to the warning.
			matchProperty = regexProperty.Match(lines[i]);
			if (matchProperty.Success)
			{
				var p = new CsvProperty()
				{
					Name = matchProperty.Groups[1].Value,
					Value = matchProperty.Groups[2].Value
				};
				if (current is null)
				{
					groups[0].Items.Add(p);
				}
				else
				{
					current.Items.Add(p);
				}
				continue;
			}

			var matchTable = regexTable.Match(lines[i]);
			if (matchTable.Success)
			{
				var t = new CsvTable()
				{
					Name = matchTable.Groups[1].Value,
				};
				t.Columns.AddRange(lines[++i].Split(','));  // Next line should be the column names
				// Data rows run until a line starting with "[". A line of whitespace does not
				// start with "[", so it is kept as a row.
				for (++i; i < lines.Length; i++)
				{
					if (!regexTableData.IsMatch(lines[i]))
					{
						// Steps back so the outer loop's increment re-reads the line that ended
						// the table.
						i--;
						break;
					}
					t.Data.Add(lines[i].Split(','));
				}

				if (current is null)
				{
					groups[0].Items.Add(t);
				}
				else
				{
					current.Items.Add(t);
				}
				continue;
			}

			// Discard line if unrecognised
			Console.WriteLine("[CsvUtils] WARNING! Cannot parse line: " + lines[i]);
		}

		return groups;
	}
}

/*
 * Named group holding an ordered list of CSV properties and tables.
 */
using System.Collections.Generic;

namespace Gardezo.Platform.Csv;

public class CsvGroup
{
	public string? Name { get; set; }
	public readonly List<CsvItem> Items = [];
}

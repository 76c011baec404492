/*
 * Single name and value pair, written as one "[name],value" line.
 */
namespace Gardezo.Platform.Csv;

public class CsvProperty : CsvItem
{
	public string? Name { get; set; }
	public string? Value { get; set; }
}

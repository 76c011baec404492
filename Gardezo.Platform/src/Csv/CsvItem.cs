/*
 * Common interface for CSV properties and tables, each carrying a name.
 */
namespace Gardezo.Platform.Csv;

public interface CsvItem
{
	public string? Name { get; set; }
}

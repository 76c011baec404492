/*
 * Minimal contract for CSV items: each exposes a readable and writable name.
 */
namespace Mirotix.Platform.Csv
{
  public interface CsvItem
  {
    string Name { get; set; }
  }
}

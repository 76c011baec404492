/*
 * Holds a named table as column headings plus rows of string fields, read by row number and column
 * name.
 */
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.Platform.Csv;

public class CsvTable : CsvItem
{
	public string? Name { get; set; }
	public readonly List<string> Columns = [];
	public readonly List<string[]> Data = [];
	/// <summary>
	/// The column is found by exact, case-sensitive name through List.IndexOf on each call.
	/// </summary>
	public string GetValue(int row, string column) => Data[row][Columns.IndexOf(column)];
	public IEnumerable<Row> Rows { get => Enumerable.Range(0, Data.Count).Select(row => new Row(this, row)); }

	/// <summary>
	/// Keeps only the table and row index, so indexing reads the table's current data.
	/// </summary>
	public class Row
	{
		private readonly CsvTable _outer;
		private readonly int _row;

		internal Row(CsvTable outer, int row)
		{
			_outer = outer;
			_row = row;
		}

		public string this[string column] => _outer.GetValue(_row, column);
	}
}

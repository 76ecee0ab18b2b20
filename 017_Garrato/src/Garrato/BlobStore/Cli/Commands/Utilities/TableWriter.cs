/*
 * Writes fixed-width rows to the console: columns are added first, then each WriteRow pads each
 * value, wrapped in single spaces, to its column's width and ends the line.
 */
using Spectre.Console;

namespace Garrato.BlobStore.Cli.Commands.Utilities;

public record TableColumn(string Header, int Width);

public class TableWriter
{
    private List<TableColumn> _columns = new();
    
    public void AddColumn(TableColumn column)
    {
        _columns.Add(column);
    }
    
    public void WriteRow(params object[] values)
    {
        // The number of values must equal the number of columns exactly.
        if (values.Length != _columns.Count)
            throw new ArgumentException("Number of values must match number of columns");
            
        for (int i = 0; i < values.Length; i++)
        {
            var value = values[i];
            var column = _columns[i];
            // Padding never truncates, so with Width 5 the value "abcdef" prints " abcdef " (8
            // chars) and shifts later columns right.
            AnsiConsole.Write($" {value} ".PadRight(column.Width));
        }
        Console.WriteLine();
    }
    
}

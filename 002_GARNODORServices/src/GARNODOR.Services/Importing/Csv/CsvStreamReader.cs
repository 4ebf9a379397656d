namespace GARNODOR.Services.Importing.Csv;

public interface ICsvStreamReader
{
    IAsyncEnumerable<CsvStreamRecord> ReadAsync(string filePath, string delimiter, CancellationToken cancellationToken = default);
}

/// <summary>One parsed CSV record: its 1-based position in the file (the header is row 1) and its fields.</summary>
public class CsvStreamRecord
{
    public int RowNumber { get; set; }
    public List<string> Values { get; set; } = new();
}

/// <summary>
/// Streams a delimited text file record by record. Quoted fields may hold the delimiter,
/// doubled quotes and line breaks; blank lines are skipped.
/// </summary>
public class CsvStreamReader : ICsvStreamReader
{
    public async IAsyncEnumerable<CsvStreamRecord> ReadAsync(
        string filePath,
        string delimiter,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Only the first character of the delimiter is used; an empty one means comma. The file is
        // opened with ReadWrite and Delete sharing, so it can be read while another program still
        // has it open.
        char separator = string.IsNullOrEmpty(delimiter) ? ',' : delimiter[0];

        using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using StreamReader reader = new(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);

        int rowNumber = 0;
        string? line;
        while ((line = await reader.ReadLineAsync(cancellationToken)) is not null)
        {
            // Blank lines between records are skipped and not numbered, so RowNumber counts
            // records, not physical lines.
            if (line.Trim().Length == 0)
            {
                continue;
            }

            List<string> values = new();
            System.Text.StringBuilder field = new();
            bool inQuotes = false;

            while (true)
            {
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    // A quote starts quoting only at the start of a field; anywhere else it stays
                    // as a literal, so ab"c stays ab"c. Characters after a closing quote are
                    // appended, so "ab"c gives abc.
                    if (inQuotes)
                    {
                        // Inside quotes, a doubled quote is one literal quote: "a""b" gives a"b.
                        if (c != '"') field.Append(c);
                        else if (i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
                        else inQuotes = false;
                    }
                    else if (c == '"' && field.Length == 0) inQuotes = true;
                    else if (c == separator) { values.Add(field.ToString()); field.Clear(); }
                    else field.Append(c);
                }

                // A quoted field that spans lines continues on the next physical line.
                if (!inQuotes || (line = await reader.ReadLineAsync(cancellationToken)) is null)
                {
                    // Also reached at end of file inside an open quote; the field keeps what was
                    // read.
                    break;
                }

                // A line break inside a quoted field is stored as \n, whatever line ending the
                // file used.
                field.Append('\n');
            }

            values.Add(field.ToString());
            yield return new CsvStreamRecord { RowNumber = ++rowNumber, Values = values };
        }
    }
}

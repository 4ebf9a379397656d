/*
 * Inspects a file chosen for import: whether it exists, its name, size and type. For CSV, the one
 * supported extension, it also finds the encoding, delimiter, header columns and line count, and
 * whether the first line looks like a header. A missing file or an unsupported type is reported in
 * the returned result rather than thrown. The CSV pass opens the file three times: to detect the
 * encoding, to read up to 200 non-blank lines, and to count every line.
 */
using GARNODOR.Core.Importing;

namespace GARNODOR.Services.Importing;

public class FileInspectionService : IFileInspectionService
{
    /// <summary>
    /// Only .csv is accepted. The extension is lowercased before the check, so .CSV also passes.
    /// </summary>
    private static readonly string[] SupportedExtensions =
    {
        ".csv"
    };

    public async Task<FileInspectionResult> InspectAsync(string filePath)
    {
        FileInspectionResult result = new()
        {
            FilePath = filePath
        };

        if (!File.Exists(filePath))
        {
            result.IsSupported = false;
            result.Message = "File does not exist.";
            return result;
        }

        FileInfo fileInfo = new(filePath);

        string extension = fileInfo.Extension.ToLowerInvariant();

        result.FileName = fileInfo.Name;
        // For example, ".csv" becomes "CSV"; a file with no extension gets an empty type.
        result.FileType = extension.TrimStart('.').ToUpperInvariant();
        result.FileSizeBytes = fileInfo.Length;
        result.FileSizeDisplay = FormatFileSize(fileInfo.Length);

        if (!SupportedExtensions.Contains(extension))
        {
            result.IsSupported = false;
            result.Message = "Unsupported file type.";
            return result;
        }

        result.IsSupported = true;

        await InspectCsvAsync(filePath, result);

        return result;
    }

    private static async Task InspectCsvAsync(string filePath, FileInspectionResult result)
    {
        // The encoding comes from a byte order mark when the file has one, and is UTF-8 otherwise.
        System.Text.Encoding encoding = DetectEncoding(filePath);

        result.EncodingName = encoding.WebName.ToUpperInvariant();

        List<string> lines = new();

        using FileStream stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        using StreamReader reader = new(
            stream,
            encoding,
            detectEncodingFromByteOrderMarks: true);

        // Reads at most 200 non-blank lines, although only the first one is used below.
        while (!reader.EndOfStream && lines.Count < 200)
        {
            string? line = await reader.ReadLineAsync();

            if (!string.IsNullOrWhiteSpace(line))
            {
                lines.Add(line);
            }
        }

        if (lines.Count == 0)
        {
            result.Message = "CSV file is empty.";
            result.Warnings.Add("No rows were found.");
            return;
        }

        result.Delimiter = DetectDelimiter(lines[0]);

        // Counts every physical line, including the header and blank lines, on a worker thread. A
        // quoted field that spans lines therefore counts once per line.
        result.EstimatedRows = await Task.Run(() => CountLinesFast(filePath));

        // A plain split on the delimiter with each cell trimmed; quotes are not interpreted here.
        result.Columns = SplitCsvLine(
                lines[0],
                result.Delimiter)
            .Select(x => x.Trim())
            .ToList();

        result.EstimatedColumns = result.Columns.Count;

        // Treated as a header when any cell contains name, business, company, phone or email,
        // ignoring case.
        result.HasHeaderRow = LooksLikeHeader(result.Columns);

        result.Message = "CSV file inspected successfully.";
    }

    private static System.Text.Encoding DetectEncoding(string filePath)
    {
        using FileStream stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        using StreamReader reader = new StreamReader(
            stream,
            System.Text.Encoding.UTF8,
            detectEncodingFromByteOrderMarks: true);

        // Peek forces a first read, which is when the reader examines the byte order mark;
        // CurrentEncoding reflects the file only after that read.
        reader.Peek();

        return reader.CurrentEncoding;
    }

    /// <summary>
    /// Picks the candidate that splits the line into the most pieces. For example, "a;b;c,d" gives
    /// 2 pieces on a comma and 3 on a semicolon, so the semicolon wins. OrderByDescending is
    /// stable, so ties keep the earlier candidate, and a line with none of these characters returns
    /// a comma. CsvPreviewService also calls this method.
    /// </summary>
    internal static string DetectDelimiter(string line)
    {
        string[] delimiters =
        {
            ",",
            "\t",
            ";",
            "|"
        };

        return delimiters
            .Select(delimiter => new
            {
                Delimiter = delimiter,
                Count = line.Split(delimiter).Length
            })
            .OrderByDescending(x => x.Count)
            .First()
            .Delimiter;
    }

    private static List<string> SplitCsvLine(
        string line,
        string delimiter)
    {
        return line.Split(delimiter).ToList();
    }

    private static bool LooksLikeHeader(List<string> columns)
    {
        if (columns.Count == 0)
        {
            return false;
        }

        return columns.Any(x =>
            x.Contains("name", StringComparison.OrdinalIgnoreCase) ||
            x.Contains("business", StringComparison.OrdinalIgnoreCase) ||
            x.Contains("company", StringComparison.OrdinalIgnoreCase) ||
            x.Contains("phone", StringComparison.OrdinalIgnoreCase) ||
            x.Contains("email", StringComparison.OrdinalIgnoreCase));
    }

    private static int CountLinesFast(string filePath)
    {
        using FileStream stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        using StreamReader reader = new StreamReader(
            stream,
            System.Text.Encoding.UTF8,
            true);

        int count = 0;

        while (reader.ReadLine() != null)
        {
            count++;
        }

        return count;
    }

    /// <summary>
    /// Uses 1024-based units. Below 1024 the size is shown in bytes, and 1536 bytes shows as 1.5
    /// KB.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} bytes";
        }

        double kb = bytes / 1024.0;

        if (kb < 1024)
        {
            return $"{kb:N1} KB";
        }

        double mb = kb / 1024.0;

        if (mb < 1024)
        {
            return $"{mb:N1} MB";
        }

        double gb = mb / 1024.0;

        return $"{gb:N1} GB";
    }
}

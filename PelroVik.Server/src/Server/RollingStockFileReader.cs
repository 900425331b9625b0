using System.Globalization;
using System.Text;
using ExcelDataReader;
using ExcelDataReader.Exceptions;

namespace PelroVik.Server.Services;

/// <summary>One worksheet (or the single table of a CSV file) as rows of cell texts.</summary>
public sealed record RollingStockFileSheet(string Name, IReadOnlyList<IReadOnlyList<string>> Rows);

/// <summary>A parsed upload: its format (csv, xls, xlsx), the CSV delimiter (null for workbooks) and its sheets.</summary>
public sealed record RollingStockFileData(string Format, string? Delimiter, IReadOnlyList<RollingStockFileSheet> Sheets);

/// <summary>Reads rolling-stock spreadsheets: CSV (UTF-8, delimiter detected) and Excel workbooks through ExcelDataReader.</summary>
public sealed class RollingStockFileReader
{
    private static readonly char[] Delimiters = [',', ';', '\t', '|'];
    /// <summary>
    /// Throws on invalid byte sequences instead of substituting U+FFFD, so a non-UTF-8 file fails
    /// as a DecoderFallbackException rather than importing with replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// On .NET, legacy code-page encodings are only available after this provider is registered,
    /// and ExcelDataReader relies on them for older xls workbooks.
    /// </summary>
    static RollingStockFileReader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public RollingStockFileData Read(byte[] bytes, string fileName)
    {
        // The content decides the format: OLE2 compound file (xls), ZIP package (xlsx), otherwise delimited text.
        if (bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1]))
            return ReadWorkbook(bytes, "xls");
        if (bytes.AsSpan().StartsWith("PK\u0003\u0004"u8))
            return ReadWorkbook(bytes, "xlsx");
        // A leading three-byte UTF-8 BOM is dropped so it does not end up in the first header
        // cell.
        var text = StrictUtf8.GetString(bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? bytes.AsSpan(3) : bytes);
        // Valid UTF-8 can still be binary data, so any NUL character rejects the file as text.
        if (text.Contains('\0')) throw new InvalidDataException("Binary content is not a CSV file.");
        var delimiter = DetectDelimiter(text);
        return new("csv", delimiter.ToString(), [new(Path.GetFileNameWithoutExtension(fileName), ParseCsv(text, delimiter))]);
    }

    private static RollingStockFileData ReadWorkbook(byte[] bytes, string format)
    {
        try
        {
            using var stream = new MemoryStream(bytes, false);
            using var reader = format == "xls" ? ExcelReaderFactory.CreateBinaryReader(stream) : ExcelReaderFactory.CreateOpenXmlReader(stream);
            var sheets = new List<RollingStockFileSheet>();
            // The first sheet is read before NextResult is called, so every workbook yields at
            // least one sheet, even if that sheet has no rows.
            do
            {
                var rows = new List<IReadOnlyList<string>>();
                while (reader.Read())
                {
                    // The row width follows FieldCount at the time the row is read; missing cells
                    // become "".
                    var row = new string[reader.FieldCount];
                    for (var index = 0; index < row.Length; index++) row[index] = CellText(reader.GetValue(index));
                    rows.Add(row);
                }
                // Unnamed sheets are named by position: Sheet1, Sheet2, ...
                sheets.Add(new(reader.Name ?? $"Sheet{sheets.Count + 1}", rows));
            }
            while (reader.NextResult());
            return new(format, null, sheets);
        }
        catch (ExcelReaderException exception) { throw new InvalidDataException(exception.Message, exception); }
    }

    /// <summary>
    /// The invariant culture keeps decimals and dates independent of the server culture; a DateTime
    /// at midnight is written as yyyy-MM-dd only.
    /// </summary>
    private static string CellText(object? value) => value switch
    {
        null => "",
        bool flag => flag ? "true" : "false",
        DateTime time => time.ToString(time.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    /// <summary>The candidate that occurs most often outside quotes in the first line; a comma when none does.</summary>
    private static char DetectDelimiter(string text)
    {
        // Only the first line is inspected. Quote characters toggle the quoted state, so
        // delimiters inside quotes are not counted.
        var counts = new int[Delimiters.Length];
        var quoted = false;
        foreach (var character in text)
        {
            if (character == '"') quoted = !quoted;
            else if (!quoted && character is '\r' or '\n') break;
            else if (!quoted && Array.IndexOf(Delimiters, character) is >= 0 and var index) counts[index]++;
        }
        var best = 0;
        // Strict > keeps the earlier candidate on a tie, in the order , ; tab |. When no candidate
        // occurs, every count is 0 and the result is ','. Example: "a;b;c,d" gives ';' (2 against
        // 1).
        for (var index = 1; index < counts.Length; index++) if (counts[index] > counts[best]) best = index;
        return Delimiters[best];
    }

    /// <summary>RFC 4180 fields: quoted fields may hold delimiters, line breaks and doubled quotes.</summary>
    private static List<IReadOnlyList<string>> ParseCsv(string text, char delimiter)
    {
        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (quoted)
            {
                if (character != '"') field.Append(character);
                else if (index + 1 < text.Length && text[index + 1] == '"') { field.Append('"'); index++; }
                else quoted = false;
            }
            else if (character == '"' && field.Length == 0) quoted = true;
            else if (character == delimiter) { row.Add(field.ToString()); field.Clear(); }
            else if (character is '\r' or '\n')
            {
                // CRLF counts as one line break; a lone CR or LF also ends the row. An empty line
                // yields a row with one empty field.
                if (character == '\r' && index + 1 < text.Length && text[index + 1] == '\n') index++;
                row.Add(field.ToString()); field.Clear();
                // The list is reused for the next row, so it is copied to an array first.
                rows.Add(row.ToArray()); row.Clear();
            }
            else field.Append(character);
        }
        if (quoted) throw new InvalidDataException("Unterminated quoted CSV field.");
        // Keeps a last line that has no trailing newline; a trailing newline adds no extra empty
        // row.
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row.ToArray()); }
        return rows;
    }
}

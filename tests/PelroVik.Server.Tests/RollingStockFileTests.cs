/*
 * Round-trips rows through RollingStockFileWriter and RollingStockFileReader for csv, xls and
 * xlsx. It also checks CSV delimiter detection and BOM handling, and expects the reader to throw
 * on undecodable or malformed input.
 */
using System.Text;
using PelroVik.Server.Services;

namespace PelroVik.Server.Tests;

/// <summary>The spreadsheet reader and writer behind rolling-stock file transfer.</summary>
public sealed class RollingStockFileTests
{
    private static readonly RollingStockFileReader Reader = new();

    [Theory]
    [InlineData("csv")]
    [InlineData("xls")]
    [InlineData("xlsx")]
    public void ExportedFilesReadBackCellForCell(string format)
    {
        // 5000 characters are more than one BIFF record holds, so the xls shared strings continue in CONTINUE records.
        IReadOnlyList<string>[] rows = [["Name", "Beschreibung", "Adresse"], ["BR 103", "Intercity; \"rot\"\r\nzweite Zeile", "103"], ["Ae 6/6", new string('ü', 5000), ""], ["Re 460", "", "460"]];
        // The rows hold the delimiter, quotes, a CRLF inside a cell and empty cells, all of which
        // must come back unchanged.
        var file = RollingStockFileWriter.Write(format, ";", "Roll:material/[2025]", rows);
        Assert.Equal(format, file.Extension);
        var data = Reader.Read(file.Bytes, "export." + file.Extension);
        Assert.Equal(format, data.Format);
        var sheet = Assert.Single(data.Sheets);
        // The sheet name loses the characters : / [ ], which spreadsheet sheet names cannot hold;
        // CSV has no sheet name to check.
        if (format != "csv") Assert.Equal("Rollmaterial2025", sheet.Name);
        Assert.Equal(rows.Select(row => string.Join("|", row)), sheet.Rows.Select(row => string.Join("|", row)));
    }

    [Fact]
    public void CsvDelimiterIsDetectedOutsideQuotesAndTheBomIsDropped()
    {
        // The comma inside quotes does not count toward the delimiter, so tab wins; a doubled
        // quote inside quotes becomes one quote, and the .txt name is still read as CSV.
        var data = Reader.Read([.. Encoding.UTF8.Preamble, .. Encoding.UTF8.GetBytes("\"a,b\"\t\"c\"\"d\"\tx\r\n1\t2\t3")], "roster.txt");
        Assert.Equal("\t", data.Delimiter);
        Assert.Equal(["a,b|c\"d|x", "1|2|3"], data.Sheets[0].Rows.Select(row => string.Join("|", row)));
    }

    [Theory]
    [InlineData(new byte[] { 0x41, 0xC3, 0x28 }, typeof(DecoderFallbackException))]
    [InlineData(new byte[] { 0x22, 0x41, 0x2C, 0x42 }, typeof(InvalidDataException))]
    [InlineData(new byte[] { 0x50, 0x4B, 0x03, 0x04, 0x00, 0x00 }, typeof(InvalidDataException))]
    public void UnreadableFilesAreRefused(byte[] bytes, Type expected) =>
        Assert.IsAssignableFrom(expected, Record.Exception(() => Reader.Read(bytes, "upload")));
}

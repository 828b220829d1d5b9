using System.Globalization;
using System.IO;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Pelretia.Telemetry.Utilities;

namespace Pelretia.Telemetry.Services;

/// <summary>One table of a report: a heading, the column titles and the rows, already as text.</summary>
internal sealed record ReportTable(string Title, string[] Columns, IReadOnlyList<string[]> Rows);

/// <summary>
/// Writes the tables of the controlling and payroll reports as CSV or PDF into "PELRETIA Berichte" in
/// the user's documents and returns the path. A second export of the same report replaces the first.
/// Numbers use German notation and the CSV semicolons, as a German spreadsheet expects them.
/// </summary>
internal static class ReportFile
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    static ReportFile()
    {
        // PDFsharp's core build resolves no fonts by itself outside Windows, and on Windows only
        // when asked to, so the reports bring their own resolver.
        GlobalFontSettings.FontResolver ??= new SystemFontResolver();
    }

    public static string Amount(decimal value) => value.ToString("0.00", German);
    public static string Number(decimal value) => value.ToString("0.##", German);
    public static string Date(DateTimeOffset? value) => value?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", German) ?? "";

    public static Task<string> WriteCsvAsync(string name, string title, IReadOnlyList<ReportTable> tables)
    {
        var text = new StringBuilder().AppendLine(CsvLine([title]));
        foreach (var table in tables)
        {
            text.AppendLine().AppendLine(CsvLine([table.Title])).AppendLine(CsvLine(table.Columns));
            foreach (var row in table.Rows) text.AppendLine(CsvLine(row));
        }
        // With a byte order mark, spreadsheets read the umlauts as UTF-8.
        return SaveAsync(name + ".csv", [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(text.ToString())]);
    }

    public static Task<string> WritePdfAsync(string name, string title, IReadOnlyList<ReportTable> tables)
    {
        const double margin = 36, line = 12;
        using var document = new PdfDocument();
        document.Info.Title = title;
        var regular = new XFont("Arial", 8);
        var bold = new XFont("Arial", 8, XFontStyleEx.Bold);
        XGraphics graphics = null!;
        PdfPage page = null!;
        var y = 0.0;
        void NewPage()
        {
            graphics?.Dispose();
            page = document.AddPage();
            page.Orientation = PdfSharp.PageOrientation.Landscape;
            graphics = XGraphics.FromPdfPage(page);
            y = margin;
        }
        void Row(IReadOnlyList<string> cells, IReadOnlyList<double> widths, XFont font)
        {
            if (y + line > page.Height.Point - margin) NewPage();
            var x = margin;
            for (var i = 0; i < cells.Count && i < widths.Count; i++)
            {
                graphics.DrawString(Fit(graphics, cells[i], font, widths[i] - 6), font, XBrushes.Black, x, y, XStringFormats.TopLeft);
                x += widths[i];
            }
            y += line;
        }

        NewPage();
        graphics.DrawString(title, new XFont("Arial", 14, XFontStyleEx.Bold), XBrushes.Black, margin, y, XStringFormats.TopLeft);
        y += 30;
        foreach (var table in tables)
        {
            if (y + 3 * line > page.Height.Point - margin) NewPage();
            Row([table.Title], [page.Width.Point - 2 * margin], new XFont("Arial", 10, XFontStyleEx.Bold));
            // Each column is as wide as its widest text, shrunk in proportion when the page is too narrow.
            var widths = table.Columns
                .Select((column, i) => table.Rows.Select(row => i < row.Length ? graphics.MeasureString(row[i], regular).Width : 0)
                    .Append(graphics.MeasureString(column, bold).Width).Max() + 8)
                .ToArray();
            var scale = Math.Min(1, (page.Width.Point - 2 * margin) / widths.Sum());
            widths = [.. widths.Select(width => width * scale)];
            Row(table.Columns, widths, bold);
            foreach (var row in table.Rows) Row(row, widths, regular);
            y += line;
        }
        graphics.Dispose();

        using var stream = new MemoryStream();
        document.Save(stream, false);
        return SaveAsync(name + ".pdf", stream.ToArray());
    }

    private static async Task<string> SaveAsync(string fileName, byte[] content)
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
        var path = Path.Combine(documents, "PELRETIA Berichte", string.Join("_", fileName.Split(Path.GetInvalidFileNameChars())));
        await AtomicFile.WriteAllBytesAsync(path, content);
        return path;
    }

    private static string CsvLine(IEnumerable<string> cells) => string.Join(";", cells.Select(cell =>
        cell.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? $"\"{cell.Replace("\"", "\"\"")}\"" : cell));

    /// <summary>Cuts a cell's text to the column width, marking the cut with an ellipsis.</summary>
    private static string Fit(XGraphics graphics, string text, XFont font, double width)
    {
        if (graphics.MeasureString(text, font).Width <= width) return text;
        while (text.Length > 1 && graphics.MeasureString(text + "…", font).Width > width) text = text[..^1];
        return text + "…";
    }

    /// <summary>
    /// Maps every font request to a sans-serif font file of the system: Arial on Windows, DejaVu Sans or
    /// Liberation Sans on Linux.
    /// </summary>
    private sealed class SystemFontResolver : IFontResolver
    {
        private static readonly string[] Folders =
            [Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts"];

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new(bold ? "bold" : "regular");

        public byte[] GetFont(string faceName)
        {
            string[] files = faceName == "bold"
                ? ["arialbd.ttf", "DejaVuSans-Bold.ttf", "LiberationSans-Bold.ttf"]
                : ["arial.ttf", "DejaVuSans.ttf", "LiberationSans-Regular.ttf"];
            var path = files
                .SelectMany(file => Folders.Where(Directory.Exists)
                    .SelectMany(folder => Directory.EnumerateFiles(folder, file, SearchOption.AllDirectories)))
                .FirstOrDefault() ?? throw new InvalidOperationException("Für den PDF-Bericht wurde keine Schrift gefunden.");
            return File.ReadAllBytes(path);
        }
    }
}

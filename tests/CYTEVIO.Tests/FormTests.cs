/*
 * Renders form layouts from Data/forms to PDF with QXForm and checks the output with the poppler
 * tools pdftotext and pdfimages, which must be installed where the tests run. PrintAsync is the
 * shared path: it loads a layout, lets the test add page data, writes the PDF to a new temp
 * directory unless a path is given, and splits pdftotext's output into one string per page. Other
 * tests check the SkiaSharp text helper on a bitmap, the image format picked for a file extension,
 * the typed property parser and layouts whose data comes from the database.
 */
using System.Diagnostics;
using SkiaSharp;

namespace CYTEVIO.Tests;

public class FormTests
{
    /// <summary>
    /// Resolved from the test output directory, so the layout files must be copied there at build.
    /// </summary>
    private static readonly string Forms = Path.Combine(AppContext.BaseDirectory, "Data", "forms");

    /// <summary>
    /// What a poppler tool prints for the PDF.
    /// </summary>
    private static string Poppler(string tool, params string[] args)
    {
        var run = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true })!;
        string text = run.StandardOutput.ReadToEnd();
        // Standard output is read to the end before WaitForExit, so a large output cannot fill the
        // pipe and block the tool.
        run.WaitForExit();
        return text;
    }

    /// <summary>
    /// The PDF's text, one entry a page, as pdftotext reads it.
    /// </summary>
    private static async Task<string[]> PrintAsync(string layout, Action<QXForm>? pageData = null, string? pdf = null)
    {
        var form = new QXForm(Path.Combine(Forms, layout));
        await form.LoadFormDataAsync();
        pageData?.Invoke(form);
        pdf ??= Path.Combine(Directory.CreateTempSubdirectory().FullName, "out.pdf");
        await form.CreatePdfAsync(pdf);
        // -layout keeps columns apart so the spacing regexes match, and "-" writes to standard
        // output. pdftotext ends each page with a form feed, so trimming the last one avoids an
        // empty final page after Split.
        return Poppler("pdftotext", "-layout", pdf, "-").TrimEnd('\f').Split('\f');
    }

    [Fact]
    public async Task LayoutGivesItsPagesWithValuesHeaderAndRows()
    {
        var form = new QXForm(Path.Combine(Forms, "invoice.json"));
        await form.LoadFormDataAsync();
        // A4 in points, 595.28 by 841.89, truncated by the int cast.
        Assert.Equal(595, (int)form.PageInfo.Size!.Value.Width);
        Assert.Equal(841, (int)form.PageInfo.Size!.Value.Height);

        string pdf = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out.pdf");
        var pages = await PrintAsync("invoice.json", pdf: pdf);
        // The 45 rows split 20 to a page, which gives three pages: 1 to 20, 21 to 40, then 41 to
        // 45. The checks on Item 20, 21, 40 and 45 pin each boundary.
        Assert.Equal(3, pages.Length);
        Assert.All(pages, p => Assert.Contains("Cytevio Ltd", p));
        Assert.All(pages, p => Assert.Matches(@"No\s+Item\s+Amount", p));
        Assert.Contains("No. IV26120001", pages[0]);
        Assert.Contains("Date 14-12-2026", pages[0]);
        // Amounts carry thousands separators and two decimals; dates print day-month-year and
        // times with seconds.
        Assert.Contains("Total 12,345.50 printed 14-12-2026 09:30:05", pages[0]);
        Assert.Matches(@"1\s+Item 01\s+100.50", pages[0]);
        Assert.Contains("Item 20", pages[0]);
        Assert.DoesNotContain("Item 21", pages[0]);
        Assert.Contains("Item 21", pages[1]);
        Assert.Matches(@"45\s+Item 45\s+4,500.50", pages[2]);
        Assert.DoesNotContain("Item 40", pages[2]);
        Assert.Contains("page 1 of 3", pages[0]);
        Assert.Contains("page 3 of 3", pages[2]);
        // The logo keeps the library's default encoding, lossless, not JPEG at quality 0.
        string images = Poppler("pdfimages", "-list", pdf);
        Assert.DoesNotContain("jpeg", images);
        Assert.Contains(" image ", images);

        // A layout without rows prints one page that still carries the header text.
        var plain = await PrintAsync("base.json");
        Assert.Contains("Cytevio Ltd", Assert.Single(plain));
    }

    [Fact]
    public void TextStandsInItsRectAndJpegFilesKeepTheirFormat()
    {
        using var bitmap = new SKBitmap(200, 100);
        var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        var paint = new SKPaint { Color = SKColors.Black, TextSize = 20 };
        // Canvas and paint are passed by ref. The checks below show the text is drawn inside the
        // rect's band from 40 to 80 and nothing is inked above it.
        QXFormTextHelper.DrawTextInRect(ref canvas, ref paint, "HH", new SKRect(10, 40, 190, 80), QXFormTextAlign.Left);
        canvas.Flush();
        // True when any pixel in rows top up to, but not including, bottom is not white.
        bool Inked(int top, int bottom) => Enumerable.Range(top, bottom - top).Any(y => Enumerable.Range(0, 200).Any(x => bitmap.GetPixel(x, y) != SKColors.White));
        Assert.False(Inked(0, 40));
        Assert.True(Inked(40, 80));

        // The .jpeg extension maps to the Jpeg format, not only .jpg.
        Assert.Equal(SKEncodedImageFormat.Jpeg, new QXFormImageItem().GetEncodedImageFormat("logo.jpeg"));
    }

    [Fact]
    public void PropertyThatDoesNotParseIsNotFound()
    {
        List<KeyValuePair<string, object>> properties = [new("rows-per-page", "twenty"), new("border-width", "thin"), new("fill", "yes"), new("width", "2.5")];
        // Each value is stored as a string and parsed to the requested type. A value that does not
        // parse returns false rather than throwing.
        Assert.False(QXForm.TryGetProperty<int>("rows-per-page", properties, out _));
        Assert.False(QXForm.TryGetProperty<float>("border-width", properties, out _));
        Assert.False(QXForm.TryGetProperty<bool>("fill", properties, out _));
        Assert.True(QXForm.TryGetProperty<float>("width", properties, out var width) && width == 2.5f);
    }

    [Fact]
    public async Task DataSourcesFillThePageAndTheTableFromTheDatabase()
    {
        using var app = new App();
        app.CreateClient();
        Db.Exec("create table if not exists forminvoice (id serial primary key, docno varchar(50), customer varchar(100), docdate date)");
        Db.Exec("create table if not exists forminvoiceline (id serial primary key, invoiceid int, item varchar(100), amount numeric(12,2))");
        Db.Exec("truncate forminvoice, forminvoiceline restart identity");
        // The first invoice is a decoy with id 1; IV-42 gets id 2, which the line rows below
        // reference. The date goes in as a DateTime parameter.
        Db.Exec("insert into forminvoice (docno, customer, docdate) values ('IV-OTHER', 'Someone else', '2026-01-02'), (@p0, @p1, @p2)", "IV-42", "Siam Traders", new DateTime(2026, 12, 14));
        Db.Exec("insert into forminvoiceline (invoiceid, item, amount) values (1, 'Not mine', 1), (2, 'Steel beam', 1250.5), (2, 'Bolts', 99)");

        // The docno page value selects the invoice the layout's sources read.
        var pages = await PrintAsync("invoice-db.json", form => form.AddOrUpdatePageData("docno", "IV-42"));

        string page = Assert.Single(pages);
        Assert.Contains("Customer Siam Traders on 14-12-2026", page);
        Assert.Matches(@"Steel beam\s+1,250.50", page);
        Assert.Matches(@"Bolts\s+99.00", page);
        // The count of 2 matches IV-42's two lines, not all three rows, so the sources are
        // filtered by the chosen invoice.
        Assert.Contains("Parts on file: 2", page);
        Assert.Contains("Dearest: Steel beam", page);
        Assert.DoesNotContain("Not mine", page);

        // A source that fails stops the PDF.
        await Assert.ThrowsAsync<Exception>(() => PrintAsync("broken-db.json", form => form.AddOrUpdatePageData("docno", "IV-42")));
    }
}

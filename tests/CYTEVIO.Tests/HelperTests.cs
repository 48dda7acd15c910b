/*
 * Unit tests for the helper classes, each pinning results with worked inputs. They cover Excel
 * cell writing and reading, date and number text, name normalisation and hashing, string
 * encryption, image resizing, the JSON HTTP client against a local listener, row-action flags,
 * message topics, and permission flag arithmetic. Two tests change static state (the blacklist and
 * the topic list) and undo their changes before they end.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using SkiaSharp;

namespace CYTEVIO.Tests;

public class HelperTests
{
    [Fact]
    public void ExcelToolWritesAndReadsCells()
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("s");
        // Arguments are row then column: (5, 28) gives AB5 because column 28 is 26 + 2, and (2,
        // 53) gives BA2 because 53 is 2 × 26 + 1.
        Assert.Equal(["A1", "AB5", "BA2"], new[] { ExcelTool.ToExcelRef(1, 1), ExcelTool.ToExcelRef(5, 28), ExcelTool.ToExcelRef(2, 53) });

        // Text with thousands separators is parsed into a number, so GetDecimal reads 1,234.50
        // back as 1234.5 and the cell is right-aligned.
        ExcelTool.SetCellNumberStr(sheet.Cell("A1"), "1,234.50");
        ExcelTool.SetCellNumber(sheet.Cell("A2"), 0m);
        Assert.Equal(1234.5m, ExcelTool.GetDecimal(sheet.Cell("A1")));
        Assert.Equal(40, sheet.Cell("A1").Style.NumberFormat.NumberFormatId);
        Assert.Equal(XLAlignmentHorizontalValues.Right, sheet.Cell("A1").Style.Alignment.Horizontal);
        // A zero written with SetCellNumber leaves the cell reading as an empty string, which
        // matches QXFormat.ToString(0m) giving "".
        Assert.Equal("", sheet.Cell("A2").GetString());
        // Text that is not a number throws a plain Exception whose message contains the bad input.
        Assert.Contains("abc", Assert.Throws<Exception>(() => ExcelTool.SetCellNumberStr(sheet.Cell("A3"), "abc")).Message);

        // The last argument is the count of decimal places: 2 gives #,##0.00 and 1 gives #,##0.0,
        // with negatives shown red in brackets.
        ExcelTool.SetCellNumberTBQty(sheet.Cell("B1"), -3m, 2);
        ExcelTool.SetCellNumberTBQtyStr(sheet.Cell("B2"), "2,000", 1);
        Assert.Equal("#,##0.00;[Red](#,##0.00)", sheet.Cell("B1").Style.NumberFormat.Format);
        Assert.Equal("#,##0.0;[Red](#,##0.0)", sheet.Cell("B2").Style.NumberFormat.Format);
        Assert.Equal(2000m, ExcelTool.GetDecimal(sheet.Cell("B2")));

        // Text such as 0012 stays a text cell, so its leading zeros are kept.
        ExcelTool.SetCellText(sheet.Cell("C1"), "0012");
        // The third argument is passed as null here; the date is still stored as a date with the
        // dd-MM-yyyy format.
        ExcelTool.SetCellDate(sheet.Cell("C2"), new DateTime(2026, 12, 14), null!);
        sheet.Cell("C3").Value = "12.5";
        Assert.Equal(XLDataType.Text, sheet.Cell("C1").DataType);
        Assert.Equal(new DateTime(2026, 12, 14), sheet.Cell("C2").GetDateTime());
        Assert.Equal("dd-MM-yyyy", sheet.Cell("C2").Style.DateFormat.Format);
        // GetDecimal also parses a cell holding the text 12.5, and an untouched cell such as D9
        // gives 0.
        Assert.Equal(12.5m, ExcelTool.GetDecimal(sheet.Cell("C3")));
        Assert.Equal(0m, ExcelTool.GetDecimal(sheet.Cell("D9")));
    }

    [Fact]
    public void DatesAndNumbersAsText()
    {
        var en = new QXUsersLogin { CalendarType = "en" };
        var th = new QXUsersLogin { CalendarType = "th" };
        var day = new DateTime(2026, 12, 14, 15, 30, 5);

        Assert.Equal("14/12/2026", QXDate.FormatDate(day, en));
        // The th calendar adds 543 to the year: 2026 + 543 = 2569; en keeps 2026.
        Assert.Equal("14/12/2569", QXDate.FormatDate(day, th));
        // Without a user, the Gregorian year is used; null and DateTime.MinValue both give an
        // empty string.
        Assert.Equal("14/12/2026 15:30:05", QXDate.FormatDateTime(day));
        Assert.Equal("14/12/2569 15:30:05", QXDate.FormatDateTime(day, th));
        Assert.Equal("", QXDate.FormatDate(null));
        Assert.Equal("", QXDate.FormatDateTime(DateTime.MinValue));
        Assert.Equal("14/12/2569", QXDate.FormatDateString("2026-12-14", "yyyy-MM-dd", th));
        // With only the input string given, the date and time text is parsed and printed as a date
        // without its time.
        Assert.Equal("14/12/2026", QXDate.FormatDateString("2026-12-14 08:00:00"));
        Assert.Matches(QXDate.Pattern(en), "14/12/2026");
        Assert.Matches(QXDate.Pattern(th), "14/12/2569");
        // The th pattern rejects the Gregorian year 2026, so the year range it accepts depends on
        // the calendar.
        Assert.DoesNotMatch(QXDate.Pattern(th), "14/12/2026");
        Assert.Equal("2026-12-14", QXDate.FormatDateForInput(day));
        // Passing true keeps the time part in the SQL text.
        Assert.Equal("2026-12-14 15:30:05", QXDate.FormatDateForSQL(day, true));

        // Decimals print with two places and a thousands separator, while ints print with no
        // decimal places. A null decimal prints 0.0 but a null int prints an empty string, so the
        // nullable overloads differ on null.
        Assert.Equal("1,234.50", QXFormat.ToString(1234.5m));
        Assert.Equal("", QXFormat.ToString(0m));
        Assert.Equal("1,234", QXFormat.ToString(1234));
        Assert.Equal("0.0", QXFormat.ToString((decimal?)null));
        Assert.Equal("7.00", QXFormat.ToString((decimal?)7m));
        Assert.Equal("", QXFormat.ToString((int?)null));
        Assert.Equal("12", QXFormat.ToString((int?)12));
    }

    [Fact]
    public void NormalisationDropsCompanyWordsAndHashes()
    {
        // The blacklisted company words, the brackets, the dots and every space are removed,
        // leaving only the name itself.
        Assert.Equal("เอบีซี", QXNormalizationUtil.SanitizeInput(" บริษัท เอบีซี จำกัด (มหาชน) "));
        // With stripAccents, é becomes e; without it, e followed by a combining accent is composed
        // into é.
        Assert.Equal("CafeABC", QXNormalizationUtil.SanitizeInput("Café A.B.C.", stripAccents: true));
        Assert.Equal("CaféABC", QXNormalizationUtil.SanitizeInput("Cafe\u0301 A.B.C."));
        Assert.Equal(["ABC", "Somchai", "สมใจ"], new[] { "ABC CO.,LTD.", "Mr. Somchai", "หจก. สมใจ" }.Select(n => QXNormalizationUtil.SanitizeInput(n)));
        // The blacklist is static state, so the finally block clears it and restores the word list
        // that the assertions above rely on.
        try
        {
            QXNormalizationUtil.AddBlacklistedWord("LTD");
            // Matching ignores case: the entry LTD removes ltd.
            Assert.Equal("Acme", QXNormalizationUtil.SanitizeInput("Acme ltd"));
            QXNormalizationUtil.ClearBlacklistedWords();
            QXNormalizationUtil.AddBlacklistedWord(["Trading"]);
            // After the clear, only Trading is blacklisted, so บริษัท stays and is joined to Acme
            // once the space is removed.
            Assert.Equal("บริษัทAcme", QXNormalizationUtil.SanitizeInput("บริษัท Acme Trading"));
        }
        finally
        {
            QXNormalizationUtil.ClearBlacklistedWords();
            QXNormalizationUtil.AddBlacklistedWord(["จำกัด", "น.ส.", "บริษัท", "มหาชน", "หจก.", "CO.,LTD.", "MR.", "MS.", "ห้างหุ้นส่วนจำกัด"]);
        }
        // Composed and decomposed é count as equal, and a null second argument gives false rather
        // than an exception.
        Assert.True(QXNormalizationUtil.IsEquivalent("Caf\u00e9", "Cafe\u0301"));
        Assert.False(QXNormalizationUtil.IsEquivalent("Cafe", null!));
        // The result is the SHA-256 digest of abc as lowercase hex.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", QXNormalizationUtil.Hash("abc"));
    }

    [Fact]
    public void EncryptRoundTripsOnlyWithTheSameSecret()
    {
        // Without a key, a built-in secret is used, so the text round-trips with the one-argument
        // DecryptString.
        string cipher = Encrypt.EncryptString("ใบกำกับ 42");
        Assert.NotEqual("ใบกำกับ 42", cipher);
        Assert.Equal("ใบกำกับ 42", Encrypt.DecryptString(cipher));
        string own = Encrypt.EncryptString("ใบกำกับ 42", "0123456789abcdef");
        Assert.Equal("ใบกำกับ 42", Encrypt.DecryptString(own, "0123456789abcdef"));
        string? other = null;
        // A wrong key may throw CryptographicException, leaving other null, or may return
        // different text; the assertion passes in either case.
        try { other = Encrypt.DecryptString(own, "fedcba9876543210"); } catch (CryptographicException) { }
        Assert.NotEqual("ใบกำกับ 42", other);
    }

    [Fact]
    public void ImageResizeFitsTheBoxAndMakesAThumbnail()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string MakePng(string name, int w, int h)
        {
            using var bitmap = new SKBitmap(w, h);
            bitmap.Erase(SKColors.Teal);
            string file = Path.Combine(dir, name);
            using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(file, data.ToArray());
            return file;
        }
        SKSizeI SizeOf(string file) { using var b = SKBitmap.Decode(file); return new SKSizeI(b.Width, b.Height); }

        // The setters return the QXImgResize, so calls chain. A 600×300 image in a 400×200 box
        // scales by min(400/600, 200/300) = 2/3 to 400×200, and the thumbnail here comes out the
        // same size.
        var big = new QXImgResize().InputFileName(MakePng("big.png", 600, 300)).OutputFileName(Path.Combine(dir, "out.png")).ThumbnailFileName(Path.Combine(dir, "thumb.png"));
        big.Option.Width = 400;
        big.Option.Height = 200;
        Assert.True(big.Resize());
        Assert.Equal(new SKSizeI(400, 200), SizeOf(Path.Combine(dir, "out.png")));
        Assert.Equal(new SKSizeI(400, 200), SizeOf(Path.Combine(dir, "thumb.png")));

        var small = new QXImgResize().InputFileName(MakePng("small.png", 100, 50)).OutputFileName(Path.Combine(dir, "small-out.png"));
        // A 100×50 image returns true but writes no output file, and a missing input file makes
        // Resize return false.
        Assert.True(small.Resize());
        Assert.False(File.Exists(Path.Combine(dir, "small-out.png")));
        Assert.False(new QXImgResize().InputFileName(Path.Combine(dir, "missing.png")).Resize());
    }

    [Fact]
    public async Task HttpClientSendsAndParsesJson()
    {
        // The probe binds port 0 so the OS picks a free port, then releases it for the
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var seen = new List<string>();
        // The server records each request as method, Authorization value and body JSON. It replies
        // with n set to the number of requests seen so far, or with an empty body for /empty.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                seen.Add($"{ctx.Request.HttpMethod} {ctx.Request.Headers["Authorization"]} {(body == "" ? "" : JsonNode.Parse(body)!.ToJsonString())}");
                string reply = ctx.Request.Url!.AbsolutePath == "/empty" ? "" : "{\"status\":\"ok\",\"n\":" + seen.Count + "}";
                var bytes = System.Text.Encoding.UTF8.GetBytes(reply);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });

        var posted = await QXHttpClient.PostAsync($"http://127.0.0.1:{port}/post", new JsonObject { ["docno"] = "IV1" }, "secret");
        // This is the first request, so n is 1.
        Assert.Equal(1, (int)posted!["n"]!);
        var got = await QXHttpClient.GetAsync($"http://127.0.0.1:{port}/get", "");
        Assert.Equal("ok", (string?)got!["status"]);
        // An empty reply body makes GetAsync return null.
        Assert.Null(await QXHttpClient.GetAsync($"http://127.0.0.1:{port}/empty", ""));
        Assert.Equal("POST Bearer secret {\"docno\":\"IV1\"}", seen[0]);
        // The two spaces show that a GET with an empty token sends no Authorization value and no
        // body.
        Assert.Equal("GET  ", seen[1]);
    }

    [Fact]
    public void RowActionFollowsTheRowFlags()
    {
        QXJsonToTableActionType Action(string json)
        {
            Assert.True(QXJsonToTableAction.TryGetAction((JsonObject)JsonNode.Parse(json)!, out var action));
            return action;
        }
        // id -1 gives Create, and rowid counts as the row id. rowchange true gives Update.
        // rowdelete gives Delete even when rowchange is false. The string true in rowcancel still
        // gives Cancel. A deleted row with id -1 gives None.
        Assert.Equal(QXJsonToTableActionType.Create, Action("{\"id\":-1}"));
        Assert.Equal(QXJsonToTableActionType.Update, Action("{\"rowid\":5,\"rowchange\":true}"));
        Assert.Equal(QXJsonToTableActionType.Delete, Action("{\"id\":5,\"rowchange\":false,\"rowdelete\":true}"));
        Assert.Equal(QXJsonToTableActionType.Cancel, Action("{\"id\":5,\"rowcancel\":\"true\"}"));
        Assert.Equal(QXJsonToTableActionType.None, Action("{\"id\":5,\"rowchange\":false}"));
        Assert.Equal(QXJsonToTableActionType.None, Action("{\"id\":-1,\"rowdelete\":1}"));
        // Without id or rowid, no action can be found, so TryGetAction returns false.
        Assert.False(QXJsonToTableAction.TryGetAction((JsonObject)JsonNode.Parse("{\"name\":\"x\"}")!, out _));

        var unchanged = (JsonObject)JsonNode.Parse("{\"id\":5,\"rowchange\":false,\"rowcancel\":true}")!;
        // The boolean argument decides this case: with false, an unchanged row flagged rowcancel
        // gives Update; with true, it gives None.
        Assert.True(QXJsonToTableAction.TryGetActionEx(unchanged, false, out var ex));
        Assert.Equal(QXJsonToTableActionType.Update, ex);
        Assert.True(QXJsonToTableAction.TryGetActionEx(unchanged, true, out ex));
        Assert.Equal(QXJsonToTableActionType.None, ex);
    }

    [Fact]
    public void TopicsAreKeptOnce()
    {
        // A second add of the same topic is ignored, so the topic appears once, and remove takes
        // it out of the shared static list again.
        QXUserMsgManager.AddTopic("invoice");
        QXUserMsgManager.AddTopic("invoice");
        Assert.Single(QXUserMsgManager.TopicList.Values, t => t == "invoice");
        QXUserMsgManager.RemoveTopic("invoice");
        Assert.DoesNotContain("invoice", QXUserMsgManager.TopicList.Values);
    }

    [Fact]
    public void PermissionFlagsCombine()
    {
        var readPrint = QXBitwisePermission.Make([QXPermissionFlag.Read, QXPermissionFlag.Print]);
        // Read combined with Print has the integer value 33.
        Assert.Equal(readPrint, QXBitwisePermission.FromInt(33));
        Assert.True(QXBitwisePermission.HasPermission(readPrint, QXPermissionFlag.Print));
        // With several flags asked at once, HasPermission needs all of them, so lacking Update
        // gives false.
        Assert.False(QXBitwisePermission.HasPermission(readPrint, QXPermissionFlag.Read | QXPermissionFlag.Update));
        Assert.Equal(QXPermissionFlag.Read | QXPermissionFlag.Print | QXPermissionFlag.Export, QXBitwisePermission.AddPermission(readPrint, QXPermissionFlag.Export));
        Assert.Equal(QXPermissionFlag.Print, QXBitwisePermission.RemovePermission(readPrint, QXPermissionFlag.Read));
        Assert.Equal(QXPermissionFlag.None, QXBitwisePermission.RemovePermissions(readPrint, [QXPermissionFlag.Read, QXPermissionFlag.Print]));
        var all = QXBitwisePermission.AllowAll();
        // AllowAll includes every defined flag value.
        Assert.All(Enum.GetValues<QXPermissionFlag>(), flag => Assert.True(QXBitwisePermission.HasPermission(all, flag)));
    }
}

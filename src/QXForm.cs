/*
 * Turns a JSON form description into a PDF drawn with SkiaSharp. LoadFormDataAsync reads the file,
 * first merging any imported form files, and fills the page setup, PDF metadata, page variables,
 * drawable items, table definitions and a raw "data-source" section. CreatePdfAsync then runs the
 * data-source SQL when the main file declared a primary source, writes {{name}} variables into
 * text and image items, and emits pages until the primary table's rows are used up. Most settings
 * live as ordered key-value lists whose values are still JsonElement or JsonNode objects; the
 * static TryGetProperty and GetPropertyValue helpers turn them to text and parse them on demand.
 * Lengths given as plain numbers or with "mm" are millimetres, converted to PDF points by the
 * factor 360/127. LoadFormDataAsync must complete before CreatePdfAsync, which needs the MetaData
 * and PageInfo it sets.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using QXLib;
using QXLib.Extensions;
using SkiaSharp;
using SkiaSharp.TextBlocks;

namespace CYTEVIO;

/// <summary>
/// One loaded form with everything needed to print it. The main file and each file it imports get
/// their own instance, and LoadFormDataAsync copies each import's results into the importing
/// instance.
/// </summary>
public class QXForm
{
    /// <summary>
    /// Padding in points for the primary table: DrawTableData insets the row area by GAP from the
    /// table's left and right edges, narrows each cell by twice GAP, and moves each following row
    /// down by its tallest cell plus GAP.
    /// </summary>
    private const int GAP = 4;
    /// <summary>
    /// Set only by ReadDataSource when this is the main file and its data-source section has a
    /// "primary" entry; CreatePdfAsync runs PrepareDataSourceAsync only when it is true, so a form
    /// without a data-source section prints from page-data alone.
    /// </summary>
    private bool IsPrimaryDataSource;
    public QXMemCacheService _CachService { get; private set; }
    public void SetQXMemCacheService(QXMemCacheService cacheService)
    {
        _CachService = cacheService;
    }
    /// <summary>
    /// True from the constructor. LoadFormDataAsync sets it to false on the instances it creates
    /// for imported files, which lets an imported data-source section be empty or lack a "primary"
    /// entry without ReadDataSource throwing.
    /// </summary>
    public bool IsPrimaryFile { get; set; }
    /// <summary>
    /// Copied onto every item just before it is drawn in DrawPage, so changing it between
    /// CreatePdfAsync calls affects the next PDF.
    /// </summary>
    public string Language
    {
        get; set;
    }
    public void SetLanguage(string language)
    {
        Language = language;
    }
    /// <summary>
    /// Null until InitFormItemList runs, which LoadFormDataAsync does when an import has items or
    /// when any of the page-data, page-bg, page-foreground, table-data or data-source sections is
    /// present. AddItem and AddFormItem throw while it is null.
    /// </summary>
    public List<QXFormItem> FormItemList;
    /// <summary>
    /// Table definitions from the table-data section in file order. Only index 0 is printed, and
    /// PrepareTableData rejects it unless it is named primarytable.
    /// </summary>
    public List<QXFormTableDataItem> TableDataItemList;
    /// <summary>
    /// Names whose value changes per page. ParseFormVarAsync leaves these placeholders in the text
    /// and flags the item, and CreatePdfAsync stores their values in FormPageData: page-count and
    /// print-datetime once, page-number before each page.
    /// </summary>
    public List<string> VariantNames;

    /// <summary>
    /// Only stores the file name for a later LoadFormDataAsync call without arguments;
    /// FormItemList, MetaData and PageInfo stay null until loading or SetPageSize fills them.
    /// </summary>
    public QXForm(string formFileName = null)
    {
        IsPrimaryFile = true;
        TableDataItemList = new List<QXFormTableDataItem>();
        VariantNames = new List<string> {
            "page-count",
            "page-number",
            "print-datetime"
        };
        Language = "";
        FormPageData = new SortedList<string, object>();
        FormDataSource = new Dictionary<string, JsonNode>();
        FormFileName = formFileName;
        XProperties = new SortedList<string, List<KeyValuePair<string, object>>>();
    }
    /// <summary>
    /// Exact, case-sensitive comparison, so "Page-Number" is not a variant name.
    /// </summary>
    public bool IsVariantName(string name)
    {
        return VariantNames.Any(n => n == name);
    }
    /// <summary>
    /// Variables for {{name}} placeholders. Values are JsonElement from the page-data section,
    /// JsonNode from the primary SQL result, or plain values such as the int page-count; readers
    /// turn them to text with ToString, and PrepareDataSourceAsync also checks for JsonValue.
    /// </summary>
    public SortedList<string, object> FormPageData { get; set; }
    public Dictionary<string, JsonNode> FormDataSource { get; set; }
    public string FormFileName { get; set; }
    /// <summary>
    /// Kept for the life of the form because the JsonElement values copied into properties, page
    /// data and sections read from this document; disposing it would leave those values unusable.
    /// </summary>
    public JsonDocument FormDoc { get; set; }
    /// <summary>
    /// Named sections of raw key-value pairs: "page" from ReadPage, "data-source" from
    /// ReadDataSource, and whatever sections imported files supplied. Values are left as
    /// JsonElement.
    /// </summary>
    public SortedList<string, List<KeyValuePair<string, object>>> XProperties { get; set; }
    /// <summary>
    /// Returns default(T) when the section is missing or null, and also when the key is missing or
    /// its text does not parse as T; for example GetExtendedProperties&lt;bool&gt;("page",
    /// "draw-grid") is false unless the page section holds a value that bool.TryParse accepts.
    /// </summary>
    public T GetExtendedProperties<T>(string section, string valueKey)
    {
        ArgumentNullException.ThrowIfNull(XProperties, nameof(XProperties));
        if (XProperties.TryGetValue(section, out var properties))
        {
            if (properties == null)
            {
                return default;
            }
            return GetPropertyValue<T>(valueKey, properties);
        }
        return default;
    }
    /// <summary>
    /// Returns the stored list itself, so changes made by the caller change XProperties;
    /// PrepareDataSourceAsync's reordering of the data-source list therefore persists. Missing and
    /// null sections both give null.
    /// </summary>
    public List<KeyValuePair<string, object>> GetExtendedSection(string section)
    {
        ArgumentNullException.ThrowIfNull(XProperties, nameof(XProperties));
        if (XProperties.TryGetValue(section, out var properties))
        {
            if (properties == null)
            {
                return null;
            }
            return properties;
        }
        return null;
    }

    /// <summary>
    /// PDF metadata wrapper; set from the "meta" section or taken from an import, and required by
    /// CreatePdfAsync and SetDocMetaData, which throw while it is null.
    /// </summary>
    public QXFormMeta MetaData { get; set; }

    public QXFormPage PageInfo { get; set; }

    /// <summary>
    /// Folder of the loaded form file; imported files and data-source entries ending in .sql are
    /// resolved against it.
    /// </summary>
    public string WorkingFolder { get; set; }

    /// <summary>
    /// Converts millimetres to PDF points (1/72 inch) with 360/127, which equals 72/25.4: A4's 210
    /// x 297 mm becomes about 595.28 x 841.89 points. Returns a nullable so the result can go
    /// straight into PageInfo.Size.
    /// </summary>
    private SKSize? GetSizeFromMM(float width, float height)
    {
        return new SKSize(width * 360f / 127f, height * 360f / 127f);
    }

    /// <summary>
    /// Does nothing when the given page has no Size. Otherwise it adopts the object and recomputes
    /// Size from its PaperSize and Orientation, where only "landscape" in any case swaps width and
    /// height; Orientation must not be null because it is lower-cased.
    /// </summary>
    public void SetPageSize(QXFormPage pageInfo)
    {
        ArgumentNullException.ThrowIfNull(pageInfo, nameof(pageInfo));
        if (!pageInfo.Size.HasValue)
        {
            return;
        }
        PageInfo = pageInfo;
        SetPageSize(PageInfo.PaperSize, PageInfo.Orientation.ToLower() == "landscape");
    }
    /// <summary>
    /// Creates an A4 portrait PageInfo when none exists, then sets Size from the upper-cased paper
    /// name: A4, A5 or LETTER. Other names, and null or empty ones, leave Size as it was, and
    /// PaperSize itself is not updated here. For example "letter" with landscape true gives 279 x
    /// 216 mm, about 790.87 x 612.28 points.
    /// </summary>
    public void SetPageSize(string size = "A4", bool landscape = false)
    {
        if (PageInfo == null)
        {
            PageInfo = new QXFormPage()
            {
                Orientation = "portrait",
                PaperSize = "A4",
                Size = new SKSize(210f, 297f)
            };
        }
        if (string.IsNullOrEmpty(size)) { return; }
        size = size.ToUpper();
        if (size == "A4")
        {
            PageInfo.Size = (!landscape ? GetSizeFromMM(210f, 297f) : GetSizeFromMM(297f, 210f));
        }
        else if (size == "A5")
        {
            PageInfo.Size = (!landscape ? GetSizeFromMM(148f, 210f) : GetSizeFromMM(210f, 148f));
        }
        else if (size == "LETTER")
        {
            PageInfo.Size = (!landscape ? GetSizeFromMM(216f, 279f) : GetSizeFromMM(279f, 216f));
        }
    }
    /// <summary>
    /// Passes the current PDF metadata to the callback; a null callback does nothing, and a missing
    /// MetaData throws.
    /// </summary>
    public void SetDocMetaData(Action<SKDocumentPdfMetadata> metaData = null)
    {
        if (metaData == null)
        {
            return;
        }
        ArgumentNullException.ThrowIfNull(MetaData, nameof(MetaData));
        metaData(MetaData.MetaData.Value);
    }
    /// <summary>
    /// A null "meta" value leaves MetaData as it was, for example as taken from an import. Only
    /// title, author, subject and creator are read; other keys are ignored, and a non-string value
    /// for one of these four throws in GetString.
    /// </summary>
    private void ReadDocMetaData(JsonElement jsonElement)
    {
        if (jsonElement.ValueKind == JsonValueKind.Null || jsonElement.ValueKind == JsonValueKind.Undefined)
        {
            return;
        }
        // Starts from the library's defaults (raster DPI, encoding quality). Creation and modified
        // times are the load time, not taken from the file.
        SKDocumentPdfMetadata info = SKDocumentPdfMetadata.Default;
        info.Creation = DateTime.Now;
        info.Modified = DateTime.Now;
        foreach (JsonProperty item in jsonElement.EnumerateObject())
        {
            if (item.Name == "title")
            {
                info.Title = item.Value.GetString();
            }
            else if (item.Name == "author")
            {
                info.Author = item.Value.GetString();
            }
            else if (item.Name == "subject")
            {
                info.Subject = item.Value.GetString();
            }
            else if (item.Name == "creator")
            {
                info.Creator = item.Value.GetString();
            }
        }
        // Replaces MetaData as a whole, so nothing from an imported meta section survives when
        // this file has one.
        MetaData = new QXFormMeta
        {
            MetaData = info
        };
    }
    /// <summary>
    /// Reads a JSON array of strings and returns a list of strings.
    /// </summary>
    private List<string> ReadImportFiles(JsonElement jsonElement)
    {
        List<string> result = new List<string>();

        // Entries that are not strings or are empty are dropped; a non-array "import" value throws
        // here, which LoadFormDataAsync reports under the "import" section.
        foreach (JsonElement item in jsonElement.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var value = item.GetString();
                if (!string.IsNullOrEmpty(value))
                {
                    result.Add(value);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Convert SQL name for variable with @ prefix
    /// </summary>
    public static string ToSQLVariable(string name)
    {
        // Makes a placeholder name usable as a SQL parameter name: one leading @ goes, then every
        // @, dot and hyphen is removed. For example "@doc.no-1" becomes "docno1";
        // PrepareDataSourceAsync puts its own @ in front.
        if (string.IsNullOrEmpty(name)) return name;
        if (name.StartsWith('@'))
        {
            name = name[1..];
        }
        name = name.Replace("@", "");
        name = name.Replace(".", "");
        name = name.Replace("-", "");
        return name;
    }
    /// <summary>
    /// Replaces the first pair with this key in place; when no pair has the key the list is
    /// unchanged, so this cannot add new keys.
    /// </summary>
    public static void SetProperty(string key, object value, ref List<KeyValuePair<string, object>> Properties)
    {
        ArgumentNullException.ThrowIfNull(Properties, nameof(Properties));
        int i = Properties.FindIndex(x => x.Key == key);
        if (i >= 0)
        {
            Properties[i] = new KeyValuePair<string, object>(key, value);
        }
    }
    /// <summary>
    /// List.Find returns a default pair with a null Value when no key matches, so a missing key
    /// gives null; with duplicate keys the first one wins. Values are turned to text with ToString.
    /// </summary>
    public static string? GetPropertyString(string key, List<KeyValuePair<string, object>> properties)
    {
        ArgumentNullException.ThrowIfNull(properties, nameof(properties));
        return properties.Find(x => x.Key == key).Value?.ToString();
    }
    /// <summary>
    /// For int, float or bool, a value that fails to parse is not found: false, with value left at
    /// default(T), so callers fall back on their own default.
    /// </summary>
    public static bool TryGetProperty<T>(string key, List<KeyValuePair<string, object>> properties, [MaybeNullWhen(false)] out T value)
    {
        ArgumentNullException.ThrowIfNull(properties, nameof(properties));
        value = default;
        // The catch turns any exception thrown while reading or converting the stored value into a
        // plain false.
        try
        {
            // A missing key yields a default pair whose Value is null, so str is null and the
            // method reports not found; an empty string value is treated the same way.
            string? str = properties.Find(x => x.Key == key).Value?.ToString();
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }
            // Each numeric or bool branch only applies when T is that type and the text parses;
            // "20" as int gives 20, while "20.5" as int falls through every branch and ends in
            // false. Any other T, such as double, is never found.
            if (typeof(T) == typeof(int) && int.TryParse(str, out int n))
            {
                value = (T)(object)n;
                return true;
            }
            // float.TryParse uses the current culture, so the decimal separator it accepts depends
            // on the machine's culture settings.
            if (typeof(T) == typeof(float) && float.TryParse(str, out float f))
            {
                value = (T)(object)f;
                return true;
            }
            if (typeof(T) == typeof(bool) && bool.TryParse(str, out bool b))
            {
                value = (T)(object)b;
                return true;
            }
            else if (typeof(T) == typeof(string))
            {
                // For string the text is returned as is; a JsonElement object or array comes back
                // as its JSON text.
                value = (T)(object)str;
                return true;
            }
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }
    /// <summary>
    /// Same lookup and conversions as TryGetProperty but without a success flag: a missing key, an
    /// empty value or a failed parse returns default(T), so 0, false or null cannot be told apart
    /// from a stored value of the same. Exceptions are not caught here.
    /// </summary>
    public static T GetPropertyValue<T>(string key, List<KeyValuePair<string, object>> properties)
    {
        ArgumentNullException.ThrowIfNull(properties, nameof(properties));
        string? str = properties.Find(x => x.Key == key).Value?.ToString();
        if (string.IsNullOrEmpty(str))
        {
            return default;
        }
        if (typeof(T) == typeof(int) && int.TryParse(str, out int n))
        {
            return (T)(object)n;
        }
        if (typeof(T) == typeof(float) && float.TryParse(str, out float f))
        {
            return (T)(object)f;
        }
        if (typeof(T) == typeof(bool) && bool.TryParse(str, out bool b))
        {
            return (T)(object)b;
        }
        else if (typeof(T) == typeof(string))
        {
            return (T)(object)str;
        }
        return default;
    }
    /// <summary>
    /// Reads the JSON element and sets the page size and font size.
    /// </summary>
    /// <param name="jsonElement">The JSON element to read.</param>
    private void ReadPage(ref JsonElement jsonElement)
    {
        // Resets the page to A4 portrait in points; the size settings below may replace it.
        PageInfo = new QXFormPage
        {
            Orientation = "portrait",
            PaperSize = "A4",
            Size = GetSizeFromMM(210f, 297f)
        };
        // When the key is absent, size stays default(JsonElement), whose kind is Undefined, so
        // HasValue skips it; the same pattern covers orientation and size-custom.
        jsonElement.TryGetProperty("size", out JsonElement size);
        if (HasValue(size))
        {
            // SetPageSize(PageInfo) recomputes Size from the new paper name and the orientation
            // stored so far, which at this point is still the default portrait.
            PageInfo.PaperSize = size.GetString();
            SetPageSize(PageInfo);
        }

        jsonElement.TryGetProperty("orientation", out JsonElement orientation);
        if (HasValue(orientation))
        {
            // Recomputes Size again with the orientation applied. For "size": "A5" and
            // "orientation": "Landscape" the first call gives about 419.53 x 595.28 points and
            // this one about 595.28 x 419.53.
            PageInfo.Orientation = orientation.GetString();
            SetPageSize(PageInfo);
        }

        jsonElement.TryGetProperty("size-custom", out JsonElement sizeCustom);
        if (HasValue(sizeCustom))
        {
            string customSize = sizeCustom.GetString();
            if (!string.IsNullOrEmpty(customSize))
            {
                // Because size-custom is read after size and orientation, it overrides them. The
                // two patterns do not overlap: "100mm,50mm" matches only this one, since the next
                // needs a digit right before the comma, and "100,50" matches only the next. Both
                // read millimetres, so either gives about 283.46 x 141.73 points.
                Regex regexMm = new Regex(@"(\d+\.?\d*)mm,(\d+\.?\d*)mm", RegexOptions.IgnoreCase);
                Match matchMm = regexMm.Match(customSize);
                if (matchMm.Success)
                {
                    string w = matchMm.Groups[1].Value;
                    string h = matchMm.Groups[2].Value;
                    SetPageSize(float.Parse(w), float.Parse(h));
                }
                Regex regex = new Regex(@"(\d+\.?\d*),(\d+\.?\d*)", RegexOptions.IgnoreCase);
                Match match = regex.Match(customSize);
                if (match.Success)
                {
                    string w = match.Groups[1].Value;
                    string h = match.Groups[2].Value;
                    SetPageSize(float.Parse(w), float.Parse(h));
                }
            }
        }
        // GetInt32 throws for a fractional or string value such as 10.5 or "10", which fails the
        // load with the "page" section named in the error.
        if (jsonElement.TryGetProperty("font-size", out JsonElement fontSize) && HasValue(fontSize))
        {
            PageInfo.FontSize = fontSize.GetInt32();
        }

        if (jsonElement.TryGetProperty("font-weight", out JsonElement fontWeight) && HasValue(fontWeight))
        {
            string? weight = fontWeight.GetString();
            // Any value other than "bold", in any case, gives the normal weight; a non-string
            // value throws in GetString.
            PageInfo.FontWeight = ((weight.ToLower() == "bold") ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal);
        }

        // Repeats the font-size assignment. fontSize is default(Undefined) when the key is absent,
        // so HasValue makes this a no-op in that case.
        if (HasValue(fontSize))
        {
            PageInfo.FontSize = fontSize.GetInt32();
        }

        if (jsonElement.TryGetProperty("font-name", out JsonElement fontName) && HasValue(fontName))
        {
            PageInfo.FontName = fontName.GetString();
        }

        if (jsonElement.TryGetProperty("border-width", out JsonElement borderWidth) && HasValue(borderWidth))
        {
            // Read as an integer; zero or a negative width leaves the BorderWidth the page already
            // had.
            float width = borderWidth.GetInt32();
            if (width > 0f)
            {
                PageInfo.BorderWidth = width;
            }
        }

        if (jsonElement.TryGetProperty("border-color", out JsonElement borderColor) && HasValue(borderColor))
        {
            string color = borderColor.GetString();
            // An empty value or "black" in any case leaves BorderColor unchanged; anything else
            // goes through QXFormColor.Parse.
            if (!string.IsNullOrEmpty(color) && !color.Equals("black", StringComparison.OrdinalIgnoreCase))
            {
                PageInfo.BorderColor = QXFormColor.Parse(color);
            }
        }

        if (jsonElement.TryGetProperty("border-style", out JsonElement borderStyle) && HasValue(borderStyle))
        {
            string style = borderStyle.GetString();
            // An empty value or "solid" in any case leaves BorderEffect unchanged.
            if (!string.IsNullOrEmpty(style) && !style.Equals("solid", StringComparison.OrdinalIgnoreCase))
            {
                PageInfo.BorderEffect = QXFormLineStyle.FromString(style);
            }
        }

        if (jsonElement.TryGetProperty("unit", out JsonElement unit) && HasValue(unit))
        {
            string unitName = unit.GetString().ToLower();
            // Only "mm" and "px", compared after lower-casing, are kept; other units are ignored
            // without error.
            if (unitName == "mm" || unitName == "px")
            {
                PageInfo.DefaultUnit = unitName;
            }
        }
        // Every page key, including the ones parsed above, is also stored raw under the "page"
        // section for GetExtendedProperties, replacing a section merged from an imported file.
        ArgumentNullException.ThrowIfNull(XProperties, nameof(XProperties));
        List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
        foreach (JsonProperty item in jsonElement.EnumerateObject())
        {
            // Keys starting with "//" serve as comments inside the JSON and are skipped. When a
            // key occurs twice in the object, the later value replaces the earlier one at the
            // earlier position; the other readers below do the same.
            if (item.Name.StartsWith("//")) continue;
            if (values.Any(p => p.Key == item.Name))
            {
                values[values.FindIndex(p => p.Key == item.Name)] = new KeyValuePair<string, object>(item.Name, item.Value);
            }
            else
            {
                values.Add(new KeyValuePair<string, object>(item.Name, item.Value));
            }
        }
        XProperties["page"] = values;
    }

    /// <summary>
    /// Turns an array of JSON objects into one key-value list per object, keeping values as
    /// JsonElement; null and non-object entries and "//" keys are dropped. For example
    /// [{"name":"qty","width":"20mm"}, 5] gives a single list with name and width. Table columns
    /// and inline table data are read this way.
    /// </summary>
    private List<object> ReadJsonArray(JsonElement jsonElement)
    {
        List<object> list = new List<object>();
        foreach (JsonElement element in jsonElement.EnumerateArray())
        {
            if (HasValue(element) && element.ValueKind == JsonValueKind.Object)
            {
                List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
                foreach (JsonProperty columnItem in element.EnumerateObject())
                {
                    if (columnItem.Name.StartsWith("//")) continue;
                    if (values.Any(p => p.Key == columnItem.Name))
                    {
                        values[values.FindIndex(p => p.Key == columnItem.Name)] = new KeyValuePair<string, object>(columnItem.Name, columnItem.Value);
                    }
                    else
                    {
                        values.Add(new KeyValuePair<string, object>(columnItem.Name, columnItem.Value));
                    }
                }
                list.Add(values);
            }
        }
        return list;
    }

    /// <summary>
    /// Same shape as ReadJsonArray but for a JsonArray from a query result, with JsonNode values;
    /// PrepareTableData uses it for table rows taken from a data source. Null elements are skipped,
    /// and the foreach cast makes a number or string element throw InvalidCastException.
    /// </summary>
    private List<object> JsonArrayToList(JsonArray jsonArray)
    {
        List<object> list = new List<object>();

        foreach (JsonObject item in jsonArray)
        {
            if (item != null)
            {
                List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
                foreach (KeyValuePair<string, JsonNode> columnItem in item)
                {
                    if (columnItem.Key.StartsWith("//")) continue;
                    if (values.Any(p => p.Key == columnItem.Key))
                    {
                        values[values.FindIndex(p => p.Key == columnItem.Key)] = new KeyValuePair<string, object>(columnItem.Key, columnItem.Value);
                    }
                    else
                    {
                        values.Add(new KeyValuePair<string, object>(columnItem.Key, columnItem.Value));
                    }
                }
                list.Add(values);
            }
        }

        return list;
    }
    /// <summary>
    /// Reads the JSON element and parses each item in the array.
    /// </summary>
    /// <param name="jsonElement">The JSON element to be read.</param>
    private void ReadFormItem(ref JsonElement jsonElement, bool isBackground = false)
    {
        // Counts only unnamed items and restarts on each call, so the page-bg and page-foreground
        // sections can both produce an item-1.
        int unnamedCount = 0;
        foreach (JsonElement item in jsonElement.EnumerateArray())
        {
            if (!HasValue(item))
            {
                continue;
            }
            bool visible = true;

            // Items need to be objects with a non-null "type"; anything else is skipped without a
            // log entry.
            if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("type", out JsonElement typeValue) && HasValue(typeValue))
            {
                if (item.TryGetProperty("visible", out JsonElement visibleValue) && HasValue(visibleValue))
                {
                    // Visible defaults to true; GetBoolean throws for anything but JSON true or
                    // false, for example the string "false".
                    visible = visibleValue.GetBoolean();
                }
                string typeName = typeValue.GetString();
                string name = "";
                if (item.TryGetProperty("name", out JsonElement nameValue) && HasValue(nameValue))
                {
                    name = nameValue.GetString();
                }
                List<KeyValuePair<string, object>> list = new List<KeyValuePair<string, object>>();
                foreach (JsonProperty formItem in item.EnumerateObject())
                {
                    // The type is kept on the item's Type rather than in Properties, while "name"
                    // stays in Properties as well as on Name.
                    if (formItem.Name.StartsWith("//") || formItem.Name == "type") continue;
                    if (formItem.Name == "columns")
                    {
                        // Only table headers, under either spelling and in any case, get their
                        // columns parsed into a List<object>; ReadTableData and DrawTableBorder
                        // read columns with an as List<object> cast, which needs this shape. Other
                        // item types keep columns as a raw JsonElement.
                        if (string.Equals(typeName, "table-header", StringComparison.OrdinalIgnoreCase) || string.Equals(typeName, "tableheader", StringComparison.OrdinalIgnoreCase))
                        {
                            List<object> ja = ReadJsonArray(formItem.Value);
                            list.Add(new KeyValuePair<string, object>(formItem.Name, ja));
                            continue;
                        }
                    }
                    if (list.Any(p => p.Key == formItem.Name))
                    {
                        list[list.FindIndex(p => p.Key == formItem.Name)] = new KeyValuePair<string, object>(formItem.Name, formItem.Value);
                    }
                    else
                    {
                        list.Add(new KeyValuePair<string, object>(formItem.Name, formItem.Value));
                    }
                }
                QXFormItemType formItemType = QXFormItemTypeConvertor.FromString(typeName);
                if (formItemType == QXFormItemType.None)
                {
                    // An unknown type is logged and skipped rather than failing the load.
                    QXLog.AddErrLog("Unknown type: " + typeName);
                    continue;
                }

                if (formItemType == QXFormItemType.Comment)
                {
                    continue;
                }
                // CreateFormItem returns null for types without a case there (other than None
                // and Comment), which would make the next line throw.
                QXFormItem newItem = CreateFormItem(formItemType);
                // An item without a name gets a generated "item-N" one.
                newItem.Name = string.IsNullOrEmpty(name) ? $"item-{++unnamedCount}" : name;
                // DrawPage draws background items before foreground ones on each page.
                newItem.ZOrder = isBackground ? QXFormZOrder.Background : QXFormZOrder.Foreground;
                newItem.Type = formItemType;
                newItem.Properties = list;
                newItem.Visible = visible;
                AddFormItem(newItem);
            }
        }
    }

    /// <summary>
    /// Reads the JSON element and parses the key-value pairs into the page data dictionary.
    /// </summary>
    /// <param name="jsonElement">The JSON element to be parsed.</param>
    private void ReadPageData(ref JsonElement jsonElement)
    {
        // The list is reused when it exists, so variables merged from imports stay and same-named
        // entries from this file replace them.
        if (FormPageData == null)
        {
            FormPageData = new SortedList<string, object>();
        }
        foreach (JsonElement item in jsonElement.EnumerateArray())
        {

            if (HasValue(item))
            {
                // Each array entry is an object holding a single variable; only its first property
                // is read, so in [{"docno":"A1"},{"title":"T","extra":1}] extra is ignored. An
                // empty object throws on index 0, and a non-object entry throws in
                // EnumerateObject.
                JsonProperty first = item.EnumerateObject().ToList()[0];
                if (first.Name.StartsWith("//")) continue;
                if (FormPageData.Any(x => x.Key == first.Name))
                {
                    FormPageData[first.Name] = first.Value;
                }
                else
                {
                    FormPageData.Add(first.Name, first.Value);
                }
            }
        }
    }


    /// <summary>
    /// Adds or replaces one variable; a null or empty name is rejected with false. CreatePdfAsync
    /// sets page-count, print-datetime and page-number through it.
    /// </summary>
    public bool AddOrUpdatePageData(string name, object value)
    {
        ArgumentNullException.ThrowIfNull(FormPageData, nameof(FormPageData));
        if (string.IsNullOrEmpty(name)) return false;
        if (FormPageData.Any(x => x.Key == name))
        {
            FormPageData[name] = value;
        }
        else
        {
            FormPageData.Add(name, value);
        }
        return true;
    }
    /// <summary>
    /// Adds or replaces one data source by name, returning false for a null or empty name;
    /// PrepareDataSourceAsync stores each query result here.
    /// </summary>
    public bool AddOrUpdateDataSource(string name, JsonObject value)
    {
        ArgumentNullException.ThrowIfNull(FormDataSource, nameof(FormDataSource));
        if (string.IsNullOrEmpty(name)) return false;
        if (FormDataSource.Any(x => x.Key == name))
        {
            FormDataSource[name] = value;
        }
        else
        {
            FormDataSource.Add(name, value);
        }
        return true;
    }
    /// <summary>
    /// Copies every top-level property of the object into the page variables, replacing same-named
    /// ones; a null object gives false. Used with the primary query result, so a result
    /// {"docno":"A1","total":10} makes {{docno}} and {{total}} resolve.
    /// </summary>
    public bool AddOrUpdatePageData(JsonObject pageData)
    {
        ArgumentNullException.ThrowIfNull(FormPageData, nameof(FormPageData));
        if (pageData == null) return false;
        foreach (KeyValuePair<string, JsonNode> kvp in pageData)
        {
            if (FormPageData.Any(x => x.Key == kvp.Key))
            {
                FormPageData[kvp.Key] = kvp.Value;
            }
            else
            {
                FormPageData.Add(kvp.Key, kvp.Value);
            }
        }
        return true;
    }


    /// <summary>
    /// Reads the JSON element and extracts table data information.
    /// </summary>
    /// <param name="jsonElement">The JSON element containing the table data.</param>
    private void ReadTableData(ref JsonElement jsonElement)
    {
        foreach (JsonElement tableItem in jsonElement.EnumerateArray())
        {
            if (HasValue(tableItem) && tableItem.ValueKind == JsonValueKind.Object)
            {
                JsonElement value;
                bool isFoundColumnHeader = false;
                // Tables need a non-null "name"; entries without one are dropped silently. The
                // name is kept on the item and left out of Properties.
                if (tableItem.TryGetProperty("name", out value))
                {
                    if (HasValue(value))
                    {
                        string tableDataName = value.GetString();
                        List<KeyValuePair<string, object>> list = new List<KeyValuePair<string, object>>();
                        foreach (JsonProperty formItem in tableItem.EnumerateObject())
                        {
                            if (formItem.Name.StartsWith("//") || formItem.Name == "name") continue;
                            if (formItem.Name == "data")
                            {
                                // Inline rows, each a key-value list; an empty array adds nothing,
                                // so PrepareTableData then looks for a data-source key instead.
                                List<object> arrayItems = ReadJsonArray(formItem.Value);
                                if (arrayItems.Count > 0)
                                {
                                    list.Add(new KeyValuePair<string, object>(formItem.Name, arrayItems));
                                }
                            }
                            else if (formItem.Name == "columns")
                            {
                                // Columns given here take precedence over those of a table-header
                                // item with the same name.
                                List<object> arrayItems = ReadJsonArray(formItem.Value);
                                if (arrayItems.Count > 0)
                                {
                                    list.Add(new KeyValuePair<string, object>(formItem.Name, arrayItems));
                                    isFoundColumnHeader = true;
                                }
                            }
                            else if (formItem.Name == "rows-template")
                            {
                                // The template maps column names to text with {{field}}
                                // placeholders, for example "qty": "{{qty:int}} pcs";
                                // DrawTableData looks up each column's template by the column's
                                // name.
                                List<KeyValuePair<string, object>> rowTemplate = new List<KeyValuePair<string, object>>();
                                foreach (JsonProperty item in formItem.Value.EnumerateObject())
                                {
                                    if (item.Name.StartsWith("//")) continue;
                                    if (rowTemplate.Any(p => p.Key == item.Name))
                                    {
                                        rowTemplate[rowTemplate.FindIndex(p => p.Key == item.Name)] = new KeyValuePair<string, object>(item.Name, item.Value);
                                    }
                                    else
                                    {
                                        rowTemplate.Add(new KeyValuePair<string, object>(item.Name, item.Value));
                                    }
                                }
                                if (rowTemplate.Count > 0)
                                {
                                    list.Add(new KeyValuePair<string, object>(formItem.Name, rowTemplate));
                                }
                                // The raw element is added under the same key after the parsed
                                // list. Lookups use Find, which returns the first match, so the
                                // parsed list is what PrepareTableData sees; when the template
                                // object is empty only the raw element is present, and
                                // PrepareTableData's type check then leaves RowTemplate unset.
                                list.Add(new KeyValuePair<string, object>("rows-template", formItem.Value));
                            }
                            else
                            {
                                if (list.Any(p => p.Key == formItem.Name))
                                {
                                    list[list.FindIndex(p => p.Key == formItem.Name)] = new KeyValuePair<string, object>(formItem.Name, formItem.Value);
                                }
                                else
                                {
                                    list.Add(new KeyValuePair<string, object>(formItem.Name, formItem.Value));
                                }
                            }
                        }
                        // Without its own columns, the table borrows the columns of the first
                        // table-header item with the same name, from this file or an import.
                        if (FormItemList != null && !isFoundColumnHeader)
                        {
                            List<QXFormItem> formItems = FormItemList.FindAll(x => x.Type == QXFormItemType.TableHeader && x.Name == tableDataName);
                            if (formItems != null && formItems.Count > 0)
                            {
                                List<object> columns = formItems[0].Properties.Find(x => x.Key == "columns").Value as List<object>;
                                if (columns != null && columns.Count > 0)
                                {
                                    list.Add(new KeyValuePair<string, object>("columns", columns));
                                }
                            }
                        }

                        QXFormTableDataItem dataItem = new QXFormTableDataItem
                        {
                            Name = tableDataName,
                            Properties = list
                        };
                        TableDataItemList.Add(dataItem);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads the data source from the provided JSON element and populates the 'properties' list.
    /// </summary>
    /// <param name="dataSource">The JSON element containing the data source.</param>
    private void ReadDataSource(ref JsonElement dataSource)
    {
        // All objects in the array are merged into one flat list of name-to-query pairs, later
        // names replacing earlier ones. For example [{"primary":"doc.sql"},{"lines":"SELECT ..."}]
        // gives the entries primary and lines.
        List<KeyValuePair<string, object>> list = new List<KeyValuePair<string, object>>();
        foreach (JsonElement item in dataSource.EnumerateArray())
        {
            if (HasValue(item) && item.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty columnItem in item.EnumerateObject())
                {
                    if (columnItem.Name.StartsWith("//")) continue;
                    if (list.Any(p => p.Key == columnItem.Name))
                    {
                        list[list.FindIndex(p => p.Key == columnItem.Name)] = new KeyValuePair<string, object>(columnItem.Name, columnItem.Value);
                    }
                    else
                    {
                        list.Add(new KeyValuePair<string, object>(columnItem.Name, columnItem.Value));
                    }
                }
            }
        }
        // Only the main file must declare a non-empty list with a "primary" entry; imported files
        // may leave this out. The thrown exceptions reach the caller wrapped with the
        // "data-source" section name.
        if (IsPrimaryFile)
        {
            if (list.Count == 0)
            {
                throw new Exception("data-source item must have at least one data source");
            }
            if (!list.Any(p => p.Key == "primary"))
            {
                throw new Exception("data-source item must have \"primary\" data source name");
            }
            IsPrimaryDataSource = true;
        }
        // If an import already supplied a data-source section, this file's entries are appended to
        // that same list object instead of replacing it; otherwise the list becomes the section.
        if (XProperties.Any(x => x.Key == "data-source"))
        {
            if (XProperties.TryGetValue("data-source", out var value) && value != null)
            {
                List<KeyValuePair<string, object>> _value = value;
                foreach (KeyValuePair<string, object> listItem in list)
                {
                    _value.Add(new KeyValuePair<string, object>(listItem.Key, listItem.Value));
                }
            }
        }
        else
        {
            XProperties.Add("data-source", list);
        }
    }

    /// <summary>
    /// Maps six item types to their concrete classes; ParseFormVarAsync only substitutes variables
    /// in Text and Image items, and the table header type is the one ReadTableData borrows columns
    /// from.
    /// </summary>
    private QXFormItem CreateFormItem(QXFormItemType t)
    {
        if (t == QXFormItemType.Rect)
        {
            return new QXFormRectItem();
        }

        if (t == QXFormItemType.Text)
        {
            return new QXFormTextItem();
        }

        if (t == QXFormItemType.Image)
        {
            return new QXFormImageItem();
        }

        if (t == QXFormItemType.Line)
        {
            return new QXFormLineItem();
        }

        if (t == QXFormItemType.RoundRect)
        {
            return new QXFormRoundRectItem();
        }

        if (t == QXFormItemType.TableHeader)
        {
            return new QXFormTableHeaderItem();
        }

        return null;
    }

    /// <summary>
    /// Sets the page size based on the provided width and height.
    /// </summary>
    /// <param name="width">The width of the page.</param>
    /// <param name="height">The height of the page.</param>
    public void SetPageSize(float width, float height)
    {
        ArgumentNullException.ThrowIfNull(PageInfo, nameof(PageInfo));
        PageInfo.Size = GetSizeFromMM(width, height);
    }

    /// <summary>
    /// Creates the list only once, so repeated calls while loading keep items already added,
    /// including those from imports.
    /// </summary>
    private void InitFormItemList()
    {
        if (FormItemList == null)
        {
            FormItemList = new List<QXFormItem>();
        }
    }

    /// <summary>
    /// Load order matters. Imports are merged first so the file's own sections override them, and
    /// table-data runs after page-bg/page-foreground, so header fallback in ReadTableData sees the
    /// headers of this file as well as the imported ones.
    /// </summary>
    public async Task LoadFormDataAsync(string fileName = null)
    {
        // A given name replaces the stored one; without either, the null check below throws inside
        // the try and is reported as a load error.
        FormFileName = fileName ?? FormFileName;
        // Holds the section being read so the wrapping exception at the end names it, for example
        // "Error loading form file form.json page" for a bad font-size.
        string log = "";
        try
        {
            ArgumentNullException.ThrowIfNull(FormFileName, nameof(FormFileName));
            
            if (!File.Exists(FormFileName))
            {
                throw new FileNotFoundException("Form file " + FormFileName + " not found");
            }
            FormDoc = JsonDocument.Parse(File.ReadAllText(FormFileName));
            // For a bare file name, GetDirectoryName gives an empty string, so imports and .sql
            // files then resolve against the process's current directory.
            string directory = Path.GetDirectoryName(FormFileName);
            WorkingFolder = directory;
            if (FormDoc.RootElement.TryGetProperty("import", out JsonElement import_docData))
            {
                log = "import";
                List<string> importSources = ReadImportFiles(import_docData);
                if (importSources.Count > 0)
                {
                    foreach (string importFileName in importSources)
                    {
                        // Import entries that start with "//" act as commented-out file names; a
                        // file that does not exist is skipped without error.
                        if (string.IsNullOrEmpty(importFileName) || importFileName.StartsWith("//"))
                        {
                            continue;
                        }
                        string importFullFileName = Path.Combine(directory, importFileName);
                        if (File.Exists(importFullFileName))
                        {
                            // Each import is loaded recursively by its own instance, so an
                            // import's own imports are merged into it first; IsPrimaryFile false
                            // relaxes the data-source checks for it. An error in an import fails
                            // this load too, wrapped once more.
                            QXForm importFile = new QXForm();
                            importFile.IsPrimaryFile = false;
                            await importFile.LoadFormDataAsync(importFullFileName);
                            // MetaData and PageInfo are taken whole, a later import replacing an
                            // earlier one. A "page" section in this file then rebuilds PageInfo
                            // from its defaults in ReadPage, so none of the imported page settings
                            // carry over in that case.
                            if (importFile.MetaData != null)
                            {
                                MetaData = importFile.MetaData;
                            }
                            if (importFile.PageInfo != null)
                            {
                                PageInfo = importFile.PageInfo;
                            }
                            // Variables and data sources are merged key by key, later imports
                            // replacing earlier values of the same name.
                            if (importFile.FormPageData != null)
                            {
                                foreach (KeyValuePair<string, object> pageItem in importFile.FormPageData)
                                {
                                    if (FormPageData.Any(x => x.Key == pageItem.Key))
                                    {
                                        FormPageData[pageItem.Key] = pageItem.Value;
                                    }
                                    else
                                    {
                                        FormPageData.Add(pageItem.Key, pageItem.Value);
                                    }
                                }
                            }
                            if (importFile.FormDataSource != null)
                            {
                                foreach (KeyValuePair<string, JsonNode> item in importFile.FormDataSource)
                                {
                                    if (FormDataSource.Any(x => x.Key == item.Key))
                                    {
                                        FormDataSource[item.Key] = item.Value;
                                    }
                                    else
                                    {
                                        FormDataSource.Add(item.Key, item.Value);
                                    }
                                }
                            }
                            if (importFile.XProperties != null)
                            {
                                // Sections are replaced whole per name rather than merged key by
                                // key.
                                foreach (KeyValuePair<string, List<KeyValuePair<string, object>>> xp in importFile.XProperties)
                                {
                                    if (XProperties.Any(x => x.Key == xp.Key))
                                    {
                                        XProperties[xp.Key] = xp.Value;
                                    }
                                    else
                                    {
                                        XProperties.Add(xp.Key, xp.Value);
                                    }
                                }
                            }
                            if (importFile.FormItemList != null)
                            {
                                InitFormItemList();
                                // Imported items are re-parented to this form through AddFormItem
                                // and come before this file's own items, so they are drawn first
                                // within their z-order.
                                importFile.FormItemList.ForEach(x => AddFormItem(x));
                            }
                        }
                    }
                }
            }
            if (FormDoc.RootElement.TryGetProperty("meta", out JsonElement meta_docData))
            {
                log = "meta";
                ReadDocMetaData(meta_docData);
            }
            if (FormDoc.RootElement.TryGetProperty("page", out JsonElement page_docData))
            {
                log = "page";
                ReadPage(ref page_docData);
            }
            if (FormDoc.RootElement.TryGetProperty("page-data", out JsonElement page_data_docData))
            {
                log = "page-data";
                InitFormItemList();
                ReadPageData(ref page_data_docData);
            }
            if (FormDoc.RootElement.TryGetProperty("page-bg", out JsonElement page_bg_docData))
            {
                log = "page-bg";
                InitFormItemList();
                ReadFormItem(ref page_bg_docData, true);
            }
            if (FormDoc.RootElement.TryGetProperty("page-foreground", out JsonElement page_fg_docData))
            {
                log = "page-foreground";
                InitFormItemList();
                ReadFormItem(ref page_fg_docData, false);
            }
            if (FormDoc.RootElement.TryGetProperty("table-data", out JsonElement table_docData))
            {
                log = "table-data";
                InitFormItemList();
                ReadTableData(ref table_docData);
            }
            if (FormDoc.RootElement.TryGetProperty("data-source", out JsonElement page_ds_docData))
            {
                log = "data-source";
                ArgumentNullException.ThrowIfNull(XProperties, nameof(XProperties));
                InitFormItemList();
                ReadDataSource(ref page_ds_docData);
            }
            await QXLog.AddLogAsync(FormFileName + " has been loaded");
        }
        catch (Exception e)
        {
            // Every failure, including ones from nested imports, is wrapped with the file name and
            // the last section reached; the original exception stays as InnerException.
            throw new Exception("Error loading form file " + FormFileName + " " + log, e);
        }
    }
    /// <summary>
    /// Undefined is what default(JsonElement) and a failed TryGetProperty leave in the out value,
    /// so this one check covers both a missing key and an explicit JSON null.
    /// </summary>
    public static bool HasValue(JsonElement jsonElement)
    {
        if (jsonElement.ValueKind != JsonValueKind.Null && jsonElement.ValueKind != JsonValueKind.Undefined)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Millimetres to PDF points, the same factor as GetSizeFromMM: 10 mm gives about 28.35.
    /// </summary>
    public static float ToPx(float mm)
    {
        return mm * 360f / 127f;
    }

    /// <summary>
    /// Same conversion for text; float.Parse throws on text that is not a number.
    /// </summary>
    public static float ToPx(string mm)
    {
        return float.Parse(mm) * 360f / 127f;
    }
    /// <summary>
    /// Inverse of ToPx: about 595.28 points gives 210 mm. DrawGrid uses it for its labels.
    /// </summary>
    public static float ToMm(float px)
    {
        return px * 127f / 360f;
    }
    /// <summary>
    /// Parses four comma-separated millimetre values, with or without a "mm" suffix on each,
    /// anywhere in the text. The third and fourth go to SKRect's right and bottom, so
    /// "10,20,100,50" gives left 28.35, top 56.69, right 283.46, bottom 141.73 points. A minus sign
    /// is not part of the pattern, so "-5" reads as 5. On false skRect holds an empty rectangle,
    /// not null.
    /// </summary>
    public static bool TryGetRect(string rect, out SKRect? skRect)
    {
        skRect = new SKRect();
        if (string.IsNullOrEmpty(rect))
        {
            return false;
        }
        Regex regex = new Regex(@"(\d+\.?\d*),(\d+\.?\d*),(\d+\.?\d*),(\d+\.?\d*)", RegexOptions.IgnoreCase);
        Match match = regex.Match(rect);
        if (match.Success)
        {
            string x = match.Groups[1].Value;
            string y = match.Groups[2].Value;
            string w = match.Groups[3].Value;
            string h = match.Groups[4].Value;
            skRect = new SKRect(ToPx(x), ToPx(y), ToPx(w), ToPx(h));
            return true;
        }
        // The suffixed form cannot match the first pattern because "mm" stands between each number
        // and its comma.
        regex = new Regex(@"(\d+\.?\d*)mm,(\d+\.?\d*)mm,(\d+\.?\d*)mm,(\d+\.?\d*)mm", RegexOptions.IgnoreCase);
        match = regex.Match(rect);

        if (match.Success)
        {
            string x = match.Groups[1].Value;
            string y = match.Groups[2].Value;
            string w = match.Groups[3].Value;
            string h = match.Groups[4].Value;
            skRect = new SKRect(ToPx(x), ToPx(y), ToPx(w), ToPx(h));
            return true;
        }
        return false;
    }
    /// <summary>
    /// Two millimetre values to a point in PDF points, with the same two accepted forms and the
    /// same empty result on false.
    /// </summary>
    public static bool TryGetPoint(string point, out SKPoint? skPoint)
    {
        skPoint = new SKPoint();
        if (string.IsNullOrEmpty(point))
        {
            return false;
        }
        Regex regex = new Regex(@"(\d+\.?\d*),(\d+\.?\d*)", RegexOptions.IgnoreCase);
        Match match = regex.Match(point);
        if (match.Success)
        {
            string x = match.Groups[1].Value;
            string y = match.Groups[2].Value;
            skPoint = new SKPoint(ToPx(x), ToPx(y));
            return true;
        }
        regex = new Regex(@"(\d+\.?\d*)mm,(\d+\.?\d*)mm", RegexOptions.IgnoreCase);
        match = regex.Match(point);
        if (match.Success)
        {
            string x = match.Groups[1].Value;
            string y = match.Groups[2].Value;
            skPoint = new SKPoint(ToPx(x), ToPx(y));
            return true;
        }
        return false;
    }
    /// <summary>
    /// The greedy pattern only asks whether some "{{" is followed later by "}}": "{{a}} and {{b}}"
    /// matches as one span. Callers use it as a quick test and then find each placeholder with the
    /// lazy pattern (\{\{(.+?)\}\}).
    /// </summary>
    public static bool IsExistVariable(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        Regex regex = new Regex(@"\{\{(.*)\}\}", RegexOptions.IgnoreCase);
        Match match = regex.Match(text);
        if (match.Success)
        {
            return true;
        }
        return false;
    }
    public bool TryGetPageData(string name, out object value)
    {
        value = null;
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        if (name.StartsWith("@"))
        {
            if (TryGetDataSourceData(name, out JsonNode result))
            {
                value = result;
                return true;
            }
        }
        else if (name.StartsWith("="))
        {
            string expression = name[1..];
            DataTable dt = new DataTable();
            // Errors in the expression, or a result Convert.ToSingle cannot handle, throw out of
            // this method.
            var result = dt.Compute(expression, null);
            value = Convert.ToSingle(result);
            return true;
        }
        if (FormPageData == null)
        {
            return false;
        }
        if (FormPageData.TryGetValue(name, out value))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tries to get the data source data based on the provided name.
    /// </summary>
    /// <param name="name">The name of the data source data.</param>
    /// <param name="value">The output value of the data source data.</param>
    /// <returns>True if the data source data is successfully retrieved; otherwise, false.</returns>
    public bool TryGetDataSourceData(string name, out JsonNode value)
    {
        value = null;
        if (string.IsNullOrEmpty(name) || FormDataSource == null)
        {
            return false;
        }
        // One leading @ is dropped. A leading dot means the primary source, so "@.docno" reads
        // docno from primary; otherwise the text before the first dot names the source, so
        // "@lines.items" reads items from lines. A name without a dot has no path and returns
        // false.
        if (name.StartsWith('@'))
        {
            name = name[1..];
        }
        string dataSourceName = "";
        if (name.StartsWith('.'))
        {
            dataSourceName = "primary";
        }
        else
        {
            int dotIndex = name.IndexOf('.');
            if (dotIndex > 0)
            {
                dataSourceName = name[..dotIndex];
                name = name[(dotIndex + 1)..];
            }
            else
            {
                dataSourceName = name;
                name = "";
            }
        }
        if (string.IsNullOrEmpty(dataSourceName) || string.IsNullOrEmpty(name))
        {
            return false;
        }
        if (FormDataSource.TryGetValue(dataSourceName, out JsonNode jsonNode))
        {
            TryGetJsonValue(jsonNode, name, out var content);
            value = content;
        }
        // True whenever the name splits into source and path, even if the source or the path is
        // not found; value is then null, so callers check value before using it.
        return true;
    }

    /// <summary>
    /// Tries to get the value of the specified field from a JsonNode object.
    /// </summary>
    /// <param name="jsonNode">The JsonNode object from which to retrieve the value.</param>
    /// <param name="fieldName">The name of the field to retrieve.</param>
    /// <param name="value">The retrieved value, if successful.</param>
    /// <returns>True if the value is successfully retrieved; otherwise, false.</returns>
    public bool TryGetJsonValue(JsonNode jsonNode, string fieldName, out JsonNode value)
    {
        value = null;
        if (jsonNode == null || string.IsNullOrEmpty(fieldName))
        {
            return false;
        }

        // Walks the dotted path through nested objects. For {"doc":{"lines":[...]}} the path
        // "doc.lines.0" stops at the array and returns it with the rest ignored; "doc.total.x",
        // where total is a number, returns false. Empty segments from doubled dots are removed,
        // and a path of only dots returns the starting node.
        string[] valueNames = fieldName.Split('.', StringSplitOptions.RemoveEmptyEntries);
        JsonNode innerNode = jsonNode; // Store node content

        foreach (string key in valueNames)
        {
            if (innerNode is JsonObject obj)
            {
                if (obj.TryGetPropertyValue(key, out JsonNode innerValue))
                {
                    innerNode = innerValue;
                }
                else
                {
                    return false;
                }
            }
            else if (innerNode is JsonArray array)
            {
                break; // Stop if it's an array
            }
            else
            {
                return false;
            }
        }

        value = innerNode; // Value found (may be JsonObject or JsonArray)
        return true;
    }
    /// <summary>
    /// Four millimetre values to two points, with the same two accepted forms as TryGetRect:
    /// "0,10,100,10" gives (0, 28.35) and (283.46, 28.35). Unlike TryGetRect, both points stay null
    /// when parsing fails.
    /// </summary>
    public static bool TryGetLine(string linePath, out SKPoint? skPoint1, out SKPoint? skPoint2)
    {
        skPoint1 = null;
        skPoint2 = null;
        if (string.IsNullOrEmpty(linePath))
        {
            return false;
        }
        Regex regex = new Regex(@"(\d+\.?\d*),(\d+\.?\d*),(\d+\.?\d*),(\d+\.?\d*)", RegexOptions.IgnoreCase);
        Match match = regex.Match(linePath);
        if (match.Success)
        {
            string x1 = match.Groups[1].Value;
            string y1 = match.Groups[2].Value;
            string x2 = match.Groups[3].Value;
            string y2 = match.Groups[4].Value;
            skPoint1 = new SKPoint(ToPx(x1), ToPx(y1));
            skPoint2 = new SKPoint(ToPx(x2), ToPx(y2));
            return true;
        }
        regex = new Regex(@"(\d+\.?\d*)mm,(\d+\.?\d*)mm,(\d+\.?\d*)mm,(\d+\.?\d*)mm", RegexOptions.IgnoreCase);
        match = regex.Match(linePath);
        if (match.Success)
        {
            string x1 = match.Groups[1].Value;
            string y1 = match.Groups[2].Value;
            string x2 = match.Groups[3].Value;
            string y2 = match.Groups[4].Value;
            skPoint1 = new SKPoint(ToPx(x1), ToPx(y1));
            skPoint2 = new SKPoint(ToPx(x2), ToPx(y2));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads one length in PDF points. A bare number is millimetres, so "20" gives about 56.69;
    /// "20mm" gives the same; "20px" is returned unconverted as 20. The bare-number check comes
    /// first because the suffixed forms fail float.TryParse. On false result is 0, not null.
    /// </summary>
    public static bool TryGetValue(string value, out float? result)
    {
        result = 0f;
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        if (float.TryParse(value, out float n))
        {
            result = result = ToPx(n);
            return true;
        }

        Regex regex = new Regex(@"(\d+\.?\d*)mm", RegexOptions.IgnoreCase);
        Match match = regex.Match(value);
        if (match.Success)
        {
            string px = match.Groups[1].Value;
            result = ToPx(px);
            return true;
        }
        regex = new Regex(@"(\d+\.?\d*)px", RegexOptions.IgnoreCase);
        match = regex.Match(value);
        if (match.Success)
        {
            string px = match.Groups[1].Value;
            result = float.Parse(px);
            return true;
        }

        return false;
    }
    /// <summary>
    /// Adds a new item to the form using the specified option.
    /// </summary>
    /// <param name="option">The option representing the item model.</param>
    public void AddItem<T>(Action<T> option = null) where T : QXFormItem, new()
    {
        if (option == null)
        {
            return;
        }
        ArgumentNullException.ThrowIfNull(FormItemList, nameof(FormItemList));
        T itemModel = new T();
        // The callback runs before FormParent is set, so it cannot rely on the parent; a null
        // callback adds nothing, and the list must already exist.
        option(itemModel);
        itemModel.FormParent = this;
        FormItemList.Add(itemModel);
    }
    /// <summary>
    /// Ignores null, attaches the item to this form and appends it, so it is drawn after the items
    /// already in the list. Throws while FormItemList is null.
    /// </summary>
    public void AddFormItem(QXFormItem formItem)
    {
        if (formItem == null)
        {
            return;
        }
        ArgumentNullException.ThrowIfNull(FormItemList, nameof(FormItemList));
        formItem.FormParent = this;
        FormItemList.Add(formItem);
    }
    /// <summary>
    /// Draws the page on the given canvas.
    /// </summary>
    /// <param name="canvas">The canvas to draw on.</param>
    /// <param name="page">The page number.</param>
    /// <param name="zOrder">The Z-order of the items to draw. Use QXFormZOrder.Background to draw the background.</param>
    private void DrawPage(ref SKCanvas canvas, int page = -1, QXFormZOrder zOrder = QXFormZOrder.Background)
    {
        if (canvas == null)
        {
            return;
        }
        try
        {
            ArgumentNullException.ThrowIfNull(FormItemList, nameof(FormItemList));
            ArgumentNullException.ThrowIfNull(PageInfo, nameof(PageInfo));
            // Only visible items of the requested z-order, in list order: imported items first,
            // then this file's items in file order.
            List<QXFormItem> list = FormItemList.FindAll(x => x.ZOrder == zOrder && x.Visible == true);
            // One paint with the page font is shared by all items of this pass; because it is the
            // same object, a change an item makes to it carries over to the items drawn after it.
            SKPaint paint = new SKPaint
            {
                Color = SKColors.Black,
                TextSize = PageInfo.FontSize,
                Typeface = SKTypeface.FromFamilyName(PageInfo.FontName, PageInfo.FontWeight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
            };
            foreach (QXFormItem model in list)
            {
                // A failing item is logged together with all its properties and drawing continues
                // with the next item, so one bad item does not stop the page. The logging blocks
                // on Wait.
                try
                {
                    model.Language = Language;
                    model.Draw(ref canvas, ref paint);
                }
                catch (Exception e)
                {
                    QXLog.AddErrLogAsync($"Error drawing item: [{e.Message}] [{model.Type}]").Wait();
                    string err = "";
                    foreach(var prop in model.Properties)
                    {
                        err += $"{prop.Key} : {prop.Value}, ";
                    }
                    QXLog.AddErrLogAsync(err).Wait();
                    
                }
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Error drawing page", ex);
        }
    }
    /// <summary>
    /// Height of a block of lines as line count times the paint's line spacing: 3 lines at a
    /// spacing of 14 give 42.
    /// </summary>
    public static float GetHightOfText(int lineCount, SKPaint paint)
    {
        return lineCount * paint.FontSpacing;
    }
    /// <summary>
    /// Extracts the variable name and format from a variable string like "{{varName:format}}"
    /// Returns the variable name without formatting indicator, and the format part if present
    /// </summary>
    private bool TryGetFormattedVariable(string input, out string varNameOnly, out string format)
    {
        varNameOnly = "";
        format = "";

        // The input is the whole placeholder with braces. For "{{total:number}}", 16 characters
        // with the colon at index 7, format is the 6 characters from index 8, "number", and the
        // name is the 5 characters from index 2, "total". Without a colon, "{{docno}}" gives
        // "docno". It always returns true, and names cannot contain a colon.
        if (input.Contains(':'))
        {
            int colonIndex = input.IndexOf(':');
            format = input.Substring(colonIndex + 1, input.Length - colonIndex - 3);
            varNameOnly = input.Substring(2, colonIndex - 2);
            return true;
        }
        else
        {
            varNameOnly = input.Substring(2, input.Length - 4);
            return true;
        }
    }
    /// <summary>
    /// Formats a value according to the specified format
    /// </summary>
    private string FormatVariableValue(string value, string format)
    {
        if (value == null)
        {
            return "";
        }
        if (string.IsNullOrEmpty(format))
        {
            return value;
        }
        try
        {
            // number and int keep the original text when it does not parse.
            if (format.Equals("number", StringComparison.OrdinalIgnoreCase))
            {
                // Try to parse as decimal and format with thousand separators
                if (decimal.TryParse(value, out decimal decimalValue))
                {
                    return QXFormat.ToString(decimalValue);
                }
            }
            else if (format.Equals("int", StringComparison.OrdinalIgnoreCase))
            {
                // Try to parse as int
                if (int.TryParse(value, out int intValue))
                {
                    return QXFormat.ToString(intValue);
                }
                else if (decimal.TryParse(value, out decimal dValue))
                {
                    // A decimal such as "12.7" is cut toward zero by the cast, giving 12, and
                    // "-3.9" gives -3.
                    return QXFormat.ToString((int)dValue);
                }
            }
            else if (format.Equals("date", StringComparison.OrdinalIgnoreCase))
            {
                Regex regexWithTime = new Regex(@"(\d{4})-(\d{2})-(\d{2})T(\d{2}):(\d{2}):(\d{2})", RegexOptions.IgnoreCase);
                Match matchWithTime = regexWithTime.Match(value);
                if (matchWithTime.Success)
                {
                    string year = matchWithTime.Groups[1].Value;
                    string month = matchWithTime.Groups[2].Value;
                    string day = matchWithTime.Groups[3].Value;
                    string hour = matchWithTime.Groups[4].Value;
                    string minute = matchWithTime.Groups[5].Value;
                    string second = matchWithTime.Groups[6].Value;
                    // The DateTime is built only to check the parts: an impossible month or day
                    // throws, and the catch returns the original text. Output is day-month-year,
                    // so text of the form YYYY-MM-DDThh:mm:ss becomes DD-MM-YYYY. The pattern may
                    // occur anywhere in the text.
                    DateTime dateTime = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day), int.Parse(hour), int.Parse(minute), int.Parse(second));
                    return $"{day}-{month}-{year}";
                }
                Regex regex = new Regex(@"(\d{4})-(\d{2})-(\d{2})", RegexOptions.IgnoreCase);
                Match match = regex.Match(value);
                if (match.Success)
                {
                    string year = match.Groups[1].Value;
                    string month = match.Groups[2].Value;
                    string day = match.Groups[3].Value;
                    DateTime dateTime = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day));
                    return $"{day}-{month}-{year}";
                }
            }
            else if (format.Equals("datetime", StringComparison.OrdinalIgnoreCase))
            {
                // datetime only accepts text with a time part; a plain YYYY-MM-DD value falls
                // through and is returned unchanged. Any unknown format name also returns the
                // value unchanged.
                Regex regexWithTime = new Regex(@"(\d{4})-(\d{2})-(\d{2})T(\d{2}):(\d{2}):(\d{2})", RegexOptions.IgnoreCase);
                Match matchWithTime = regexWithTime.Match(value);
                if (matchWithTime.Success)
                {
                    string year = matchWithTime.Groups[1].Value;
                    string month = matchWithTime.Groups[2].Value;
                    string day = matchWithTime.Groups[3].Value;
                    string hour = matchWithTime.Groups[4].Value;
                    string minute = matchWithTime.Groups[5].Value;
                    string second = matchWithTime.Groups[6].Value;
                    DateTime dateTime = new DateTime(int.Parse(year), int.Parse(month), int.Parse(day), int.Parse(hour), int.Parse(minute), int.Parse(second));
                    return $"{day}-{month}-{year} {hour}:{minute}:{second}";
                }
            }
        }
        catch
        {
        }
        // Return original value if formatting fails
        return value;
    }
    /// <summary>
    /// Parses form variables within the form item list.
    /// </summary>
    private async Task ParseFormVarAsync()
    {
        if (FormItemList == null)
        {
            return;
        }
        string log = "";
        // Runs once per CreatePdfAsync before any page is drawn and writes the results back into
        // the item properties, so substituted placeholders are gone from the item afterwards; only
        // the variant placeholders remain for later pages.
        foreach (QXFormItem item in FormItemList.Where((QXFormItem x) => x.Type == QXFormItemType.Text))
        {
            try
            {
                if (TryGetProperty<string>("text", item.Properties, out string text))
                {
                    log = text;
                    if (!string.IsNullOrEmpty(text) && IsExistVariable(text))
                    {
                        // Each placeholder is resolved on its own. For "No. {{docno}} of
                        // {{total:number}}", docno is looked up by name and total looked up and
                        // formatted; a name that does not resolve, or resolves to null, is
                        // replaced by an empty string.
                        foreach (Match match in Regex.Matches(text, @"(\{\{(.+?)\}\})", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                        {
                            string textResult = "";
                            string varName = match.Value;
                            log = varName;
                            
                            // Check for format specifier
                            if (TryGetFormattedVariable(varName, out string varNameOnly, out string format))
                            {
                                varName = varNameOnly;
                            }
                            
                            // The check uses the name after the format part is removed, so
                            // "{{page-number:int}}" is also kept in the text, and the item's
                            // SetProperty marks it with "variant" true.
                            if(VariantNames.Any(n => n == varName))
                            {
                                // Page count system variable
                                item.SetProperty("variant",true);
                            }
                            else
                            {
                                if (TryGetPageData(varName, out object value) && value != null)
                                {
                                    textResult = value.ToString();
                                    // Apply format if specified
                                    if (!string.IsNullOrEmpty(format))
                                    {
                                        textResult = FormatVariableValue(textResult, format);
                                    }
                                }
                                // Replace covers every occurrence of the same placeholder at once,
                                // so later matches of the same text find nothing left to replace.
                                text = text.Replace(match.Value, textResult);
                            }

                        }
                        item.SetProperty("text", text);
                    }
                    // rect and position are only substituted for text items that have a text
                    // value, since these checks sit inside the text branch. They take plain names
                    // without a format part: "{{x}},20,100,10" with x = 5 becomes "5,20,100,10".
                    if (TryGetProperty<string>("rect", item.Properties, out string rect))
                    {
                        if (!string.IsNullOrEmpty(rect) && IsExistVariable(rect))
                        {
                            foreach (Match match in Regex.Matches(rect, @"(\{\{(.+?)\}\})", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                            {
                                string varValue = "";
                                string varName = match.Value;
                                log = varName;
                                if (TryGetPageData(varName.Substring(2, varName.Length - 4), out object value))
                                {
                                    varValue = value.ToString();
                                }
                                rect = rect.Replace(match.Value, varValue);
                            }
                            item.SetProperty("rect", rect);
                        }
                    }
                    if (TryGetProperty<string>("position", item.Properties, out string position))
                    {
                        if (!string.IsNullOrEmpty(position) && IsExistVariable(position))
                        {
                            foreach (Match match in Regex.Matches(position, @"(\{\{(.+?)\}\})", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                            {
                                string value = "";
                                string varName = match.Value;
                                log = varName;
                                if (TryGetPageData(varName.Substring(2, varName.Length - 4), out object pageValue))
                                {
                                    value = pageValue.ToString();
                                }
                                position = position.Replace(match.Value, value);
                            }
                            item.SetProperty("position", position);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged with the last variable reached and the item's name, and the
                // loop goes on with the next item.
                await QXLog.AddLogAsync($"Error parsing variable in text item [{log}] [{item.Name}]: {ex.Message}");
            }
        }
        foreach (QXFormItem item in FormItemList.Where((QXFormItem x) => x.Type == QXFormItemType.Image))
        {
            try
            {
                // Unlike text, raw is replaced whole by the variable's value rather than by
                // substituting inside the string: "{{logo}}" becomes the logo value itself. With
                // several placeholders the last one that resolves wins, and if none resolves raw
                // keeps its original text.
                if (TryGetProperty<string>("raw", item.Properties, out string raw))
                {
                    if (!string.IsNullOrEmpty(raw) && IsExistVariable(raw))
                    {
                        foreach (Match match in Regex.Matches(raw, @"(\{\{(.+?)\}\})", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                        {
                            string varValue = "";
                            string varName = match.Value;
                            log = varName;
                            if (TryGetPageData(varName.Substring(2, varName.Length - 4), out object value))
                            {
                                varValue = value.ToString();
                                item.SetProperty("raw", varValue);
                            }
                        }
                    }
                }
                if (TryGetProperty<string>("rect", item.Properties, out string rect))
                {
                    if (!string.IsNullOrEmpty(rect) && IsExistVariable(rect))
                    {
                        foreach (Match match in Regex.Matches(rect, @"(\{\{(.+?)\}\})", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                        {
                            string varValue = "";
                            string varName = match.Value;
                            log = varName;
                            if (TryGetPageData(varName.Substring(2, varName.Length - 4), out object value))
                            {
                                varValue = value.ToString();
                            }
                            rect = rect.Replace(match.Value, varValue);
                        }
                        item.SetProperty("rect", rect);
                    }
                }
                if (TryGetProperty<string>("position", item.Properties, out string position))
                {
                    if (!string.IsNullOrEmpty(position) && IsExistVariable(position))
                    {
                        foreach (Match match in Regex.Matches(position, @"(\{\{(.+?)\}\})", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                        {
                            string value = "";
                            string varName = match.Value;
                            log = varName;
                            if (TryGetPageData(varName.Substring(2, varName.Length - 4), out object pageValue))
                            {
                                value = pageValue.ToString();
                            }
                            position = position.Replace(match.Value, value);
                        }
                        item.SetProperty("position", position);
                    }
                }
            }
            catch (Exception ex)
            {
                await QXLog.AddLogAsync($"Error parsing variable in image item [{log}] [{item.Name}]: {ex.Message}");
            }
        }
    }


    private void ParseTableVar(ref QXDrawTableData table)
    {
        if (table.IsEmptyColumns || table.IsEmptyData)
        {
            return;
        }
        List<object> rows = new List<object>();
        List<string> copyColumnsName = new List<string>(1)
        {
            "text"
        };
        foreach (List<KeyValuePair<string, object>> rowItems in table.DataRows)
        {
            rows.Add(rowItems);
            List<object> cells = new List<object>();
            foreach (List<KeyValuePair<string, object>> column in table.Columns)
            {
                List<KeyValuePair<string, object>> cellItems = new List<KeyValuePair<string, object>>();
                string? propertyValue = GetPropertyValue<string>("name", column);
                if (propertyValue == null)
                {
                    continue;
                }
                cellItems.AddRange(column.Where(x => !copyColumnsName.Contains(x.Key)));
                string textResult = "";
                string varResult = "";
                string varRowTemplate;
                if (TryGetProperty<string>(propertyValue, table.RowTemplate, out varRowTemplate) && IsExistVariable(varRowTemplate))
                {
                    varResult = varRowTemplate;
                    foreach (Match match in Regex.Matches(varResult, @"(\{\{(.+?)\}\})", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                    {
                        string textRowValue = "";
                        string varNameRow = match.Value;
                        // Check for format specifier
                        if (TryGetFormattedVariable(varNameRow, out string varNameOnly, out string format))
                        {
                            varNameRow = varNameOnly;
                        }
                        if (TryGetProperty<string>(varNameRow, rowItems, out textRowValue))
                        {
                            // Apply format if specified
                            if (!string.IsNullOrEmpty(format) && !string.IsNullOrEmpty(textRowValue))
                            {
                                textRowValue = FormatVariableValue(textRowValue, format);
                            }
                        }
                        varResult = varResult.Replace(match.Value, textRowValue);
                    }
                    textResult = varResult.Trim();
                }
                if (textResult.Contains('\n'))
                {
                    string[] lines = textResult.Split(new string[1] { "\n" }, StringSplitOptions.None);
                    foreach (string line in lines)
                    {
                        string value = line.Trim();
                        if (value.Length == 0)
                        {
                            value = " ";
                        }
                        cellItems.Add(new KeyValuePair<string, object>("text-result", value));
                    }
                }
                else
                {
                    cellItems.Add(new KeyValuePair<string, object>("text-result", textResult));
                }

                cells.Add(cellItems);
            }
            rows.Add(cells);
        }
    }

    /// <summary>
    /// Builds the drawing settings for one table from its properties. Returns null when there are
    /// no tables, when the index is out of range (caught and logged), when properties are null, or
    /// when index 0 is not named primarytable in any case; CreatePdfAsync then prints a single page
    /// without a table.
    /// </summary>
    public QXDrawTableData PrepareTableData(int tableIndex = 0)
    {
        if (TableDataItemList == null)
        {
            return null;
        }
        if (TableDataItemList.Count == 0)
        {
            return null;
        }
        QXDrawTableData dtb = new QXDrawTableData();
        try
        {
            QXFormTableDataItem tableDataItem = TableDataItemList[tableIndex];
            if (tableDataItem == null)
            {
                return null;
            }
            if (tableIndex == 0 && string.Compare(tableDataItem.Name, "primarytable", true) != 0)
            {
                QXLog.AddErrLog("QXForm.GetMainTableData()->Primary table data item must be first and named 'primarytable'");
                return null;
            }
            // The name is fixed whatever index was asked for.
            dtb.TableName = "primarytable";
            if (tableDataItem.Properties != null)
            {
                // Inline data takes precedence. Only without it is the "data-source" key resolved,
                // for example "@lines.items" for an items array in the lines source, and only an
                // array result is turned into rows; anything else leaves DataRows null and
                // TotalDataRows 0.
                dtb.DataRows = tableDataItem.Properties.Find(x => x.Key == "data").Value as List<object>;

                if (dtb.DataRows == null)
                {
                    if(TryGetProperty<string>("data-source", tableDataItem.Properties, out var dataSrcKey) && TryGetDataSourceData(dataSrcKey, out JsonNode info))
                    {
                        if(info is JsonArray ja)
                        {
                            dtb.DataRows = JsonArrayToList(ja);
                        }
                    }
                }
                dtb.TotalDataRows = dtb.DataRows?.Count ?? 0;
                dtb.Columns = tableDataItem.Properties.Find(x => x.Key == "columns").Value as List<object>;
                if (TryGetProperty<string>("rect", tableDataItem.Properties, out var tableRectString) && TryGetRect(tableRectString, out SKRect? skRect))
                {
                    dtb.TableRect = skRect;
                }
                // Without the key, or with one that does not parse, the default is 20 rows. A
                // present value of 0 or less leaves RowsPerPage at its initial value.
                if (TryGetProperty<int>("rows-per-page", tableDataItem.Properties, out var rowsPerPageResult))
                {
                    if (rowsPerPageResult > 0)
                    {
                        dtb.RowsPerPage = rowsPerPageResult;
                    }
                }
                else
                {
                    dtb.RowsPerPage = 20;
                }
                // Only a parsed template list is taken; a raw element under this key, as
                // ReadTableData stores for an empty template, leaves RowTemplate unset.
                if (tableDataItem.Properties.Find(x => x.Key == "rows-template").Value is List<KeyValuePair<string, object>> rowTemplate)
                {
                    dtb.RowTemplate = rowTemplate;
                }
                return dtb;
            }
        }
        catch (Exception ex)
        {
            QXLog.AddLogAsync("QXForm::PrepareDrawTableOption() " + ex.Message).Wait();
        }
        return null;
    }
    private async Task<bool> PrepareDataSourceAsync()
    {
        ArgumentNullException.ThrowIfNull(FormDataSource, nameof(FormDataSource));
        
        // Prepare data sources with multiple sql parameters
        List<(string, object)> sqlParameters = new List<(string, object)>();
        // Every one of docguid, docno, id and docid found in the page variables becomes a base
        // parameter, bound as text or null; at least one must be present. These checks, and the
        // data-source check below, run before the try, so their exceptions reach CreatePdfAsync
        // directly instead of turning into false.
        if(TryGetPageData("docguid", out object docguid))
        {
            string docguidValue = null;
            if(docguid != null)
            {
                docguidValue = docguid.ToString();
            }
            sqlParameters.Add(("docguid", docguidValue));
        }
        if(TryGetPageData("docno", out object docno))
        {
            string docnoValue = null;
            if(docno != null)
            {
                docnoValue = docno.ToString();
            }
            sqlParameters.Add(("docno", docnoValue));
        }
        if(TryGetPageData("id", out object id))
        {
            string idValue = null;
            if(id != null)
            {
                idValue = id.ToString();
            }
            sqlParameters.Add(("id", idValue));
        }
        if(TryGetPageData("docid", out object docid))
        {
            string docidValue = null;
            if(docid != null)
            {
                docidValue = docid.ToString();
            }
            sqlParameters.Add(("docid", docidValue));
        }
        if(sqlParameters.Count == 0)
        {
            throw new Exception("No parameter found for sql. Please add docguid, docno or id in page data");
        }
       
        List<KeyValuePair<string, object>> dataSources = GetExtendedSection("data-source");
        if (dataSources == null || dataSources.Count == 0)
        {
            throw new Exception("Data source not found");
        }
        try
        {
            await QXLog.AddLogAsync("Prepare data sources");
            using (QXDB qxdb = new QXDB())
            {
                // Get primary first
                if (dataSources.Count > 0)
                {
                    // The primary entry is moved to the front of the section list itself. It must
                    // run first because its result columns become page variables, which the
                    // {{name}} placeholders of the other queries resolve through TryGetPageData.
                    KeyValuePair<string, object> dataSource = dataSources.FirstOrDefault(ds => string.Compare(ds.Key, "primary", true) == 0);
                    if (dataSource.Key != null)
                    {
                        dataSources.Remove(dataSource);
                        dataSources.Insert(0, dataSource);
                    }
                }
                foreach (KeyValuePair<string, object> dataSourceItem in dataSources)
                {
                    {
                        // Reads the entry's text through TryGetProperty; entries whose value is
                        // empty or null are skipped.
                        if (TryGetProperty(dataSourceItem.Key, dataSources, out string sql))
                        {
                            string dataSourceName = dataSourceItem.Key;
                            // Read SQL from file
                            if (sql.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                            {
                                // A value ending in .sql names a file next to the form; when the
                                // file exists its contents replace the name.
                                string readFileName = Path.Combine(WorkingFolder ?? "", sql);
                                await QXLog.AddLogAsync("Read " + readFileName);
                                
                                if (File.Exists(readFileName))
                                {
                                    sql = File.ReadAllText(readFileName);
                                }
                            }
                            // The primary query gets only the base parameters and no placeholder
                            // substitution.
                            if (string.Compare(dataSourceName, "primary", true) == 0)
                            {
                                // Prepare primary data source with database parameters
                                JsonObject docData = await QXJson.FromSQLAsync((QXJsonOption o) =>
                                {
                                    o.SQL = sql;
                                    o.NullAsEmptyString = true;
                                    o.SqlParameters = sqlParameters;
                                }, qxdb);
                                if (docData != null)
                                {
                                    await QXLog.AddLogAsync("Loaded primary data source");
                                    AddOrUpdatePageData(docData);
                                    // Replaces a source of the same name, for example from an
                                    // import or a second run.
                                    AddOrUpdateDataSource(dataSourceName, docData);
                                }
                            }
                            else
                            {
                                string extractedValue = sql;
                                if (!string.IsNullOrEmpty(extractedValue))
                                {
                                    List<(string, object)> parameters = new List<(string, object)>();
                                    // Check if it's a SQL statement
                                    bool isSqlStatement = extractedValue.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase);
                                    // Other sources run only when the text starts with SELECT,
                                    // ignoring case and leading whitespace; anything else is
                                    // skipped without a log entry.
                                    if (isSqlStatement)
                                    {
                                        // {{name}} => parameter in SQL
                                        if(IsExistVariable(extractedValue))
                                        {
                                            // Each resolvable placeholder becomes a named
                                            // parameter: "{{@primary.docno}}" turns into
                                            // "@primarydocno" through ToSQLVariable and is bound
                                            // to the primary result's docno. A placeholder whose
                                            // name TryGetPageData does not resolve stays in the
                                            // SQL text as written.
                                            foreach (Match match in Regex.Matches(extractedValue, @"(\{\{(.+?)\}\})", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                                            {
                                                string varNameRow = match.Value;
                                                string varNameOnly = varNameRow.Substring(2, varNameRow.Length - 4);
                                                if (TryGetPageData(varNameOnly, out object value))
                                                {
                                                    string paramName = ToSQLVariable(varNameOnly);
                                                    extractedValue = extractedValue.Replace(match.Value, "@" + paramName);
                                                    JsonValue jsonValue = value as JsonValue;
                                                    // A missing value is bound as null, and a page value
                                                    // that is not a JsonValue as its text. Whole numbers
                                                    // are bound as int, others as decimal.
                                                    if (jsonValue == null)
                                                    {
                                                        parameters.Add((paramName, value?.ToString()));
                                                    }
                                                    else if(jsonValue.GetValueKind() == JsonValueKind.Number)
                                                    {
                                                        parameters.Add((paramName, jsonValue.TryGetValue(out int intValue) ? intValue : (object)jsonValue.GetValue<decimal>()));
                                                    }
                                                    else
                                                    {
                                                        parameters.Add((paramName, jsonValue.GetValue<string>()));
                                                    }
                                                }
                                            }
                                        }
                                        
                                        // Add the SQL parameters to the parameters list
                                        parameters.AddRange(sqlParameters);

                                        // Execute the SQL
                                        JsonObject docData = await QXJson.FromSQLAsync((QXJsonOption o) =>
                                        {
                                            o.SQL = extractedValue;
                                            o.NullAsEmptyString = true;
                                            o.SqlParameters = parameters;
                                        }, qxdb);
                                        if (docData != null)
                                        {
                                            await QXLog.AddLogAsync("Loaded " + dataSourceName);
                                            AddOrUpdateDataSource(dataSourceName, docData);
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            // Failures from file reads or queries are logged and returned as false rather than
            // thrown.
            await QXLog.AddErrLogAsync("QXForm::PrepareDataSourceAsync() --> Error preparing data source: " + ex.Message);
        }
        return false;
    }

    public async Task CreatePdfAsync(string fileName)
    {
        // Yields first so the caller gets control back before the synchronous drawing work starts.
        await Task.Yield();
        try
        {
            // Loading must have set MetaData and PageInfo; every exception below is rethrown
            // wrapped with the PDF file name.
            ArgumentNullException.ThrowIfNull(fileName, nameof(fileName));
            ArgumentNullException.ThrowIfNull(MetaData, nameof(MetaData));
            ArgumentNullException.ThrowIfNull(PageInfo, nameof(PageInfo));
            // A data source that fails stops the PDF rather than printing it without its data.
            if (IsPrimaryDataSource && !await PrepareDataSourceAsync())
            {
                throw new Exception("Data sources could not be prepared");
            }
            // Variables are substituted after the data sources have run, so values from the
            // primary query are available to text and image items.
            await ParseFormVarAsync();
            
            using (SKDocument document = SKDocument.CreatePdf(fileName, MetaData.MetaData.Value))
            {
                int pageCount = 1;
                int maxPageCount = 1;
                // Without a primary table the layout gets its single page.
                QXDrawTableData tableOption = PrepareTableData(0);
                if (tableOption != null)
                {
                    ParseTableVar(ref tableOption);
                    if (tableOption.RowsPerPage > 0)
                    {
                        // Ceiling division: 45 rows at 20 per page give (45 + 19) / 20 = 3 pages,
                        // and 0 rows still give one page.
                        maxPageCount = Math.Max(1, (tableOption.TotalDataRows + tableOption.RowsPerPage - 1) / tableOption.RowsPerPage);
                    }
                }
                await QXLog.AddLog("Prepare primary data");
                int skipRows = 0;
                bool isBreak = false;
                bool endOfTable = false;

                // One page for every rows-per-page rows of the table.
                AddOrUpdatePageData("page-count", maxPageCount);
                // Set once before the loop, so every page shows the same time.
                AddOrUpdatePageData("print-datetime", DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"));

                bool? isDrawGrid = GetExtendedProperties<bool>("page", "draw-grid");
                bool isDrawTextRegion = GetExtendedProperties<bool>("page", "draw-text-region");
                // IsDrawTextRegion is a static member of QXFormTextHelper, so the setting is
                // shared by all forms rather than held per instance.
                QXFormTextHelper.IsDrawTextRegion = isDrawTextRegion;
                await QXLog.AddLog("Start creating pdf file "+ fileName);
                await QXLog.AddLog($"Font : {PageInfo.FontName} x {PageInfo.FontSize}px");
                do
                {
                    // Each page draws background items, then foreground items, then the table
                    // border and the next slice of rows starting after skipRows.
                    AddOrUpdatePageData("page-number", pageCount);
                    SKCanvas pdfCanvas = document.BeginPage(PageInfo.Size.Value.Width, PageInfo.Size.Value.Height);
                    if (isDrawGrid.HasValue && isDrawGrid == true)
                    {
                        DrawGrid(ref pdfCanvas, PageInfo.Size.Value);
                    }
                    DrawPage(ref pdfCanvas);
                    DrawPage(ref pdfCanvas, pageCount, QXFormZOrder.Foreground);
                    if (tableOption != null)
                    {
                        DrawTableBorder(ref pdfCanvas, tableOption.TableIndex);
                        tableOption.PrepareCurrentPageRows(skipRows);
                        if (tableOption.CurrentPageRows != null && tableOption.CurrentPageRows.Count > 0)
                        {
                            int outRows = 0;
                            DrawTableData(ref pdfCanvas, tableOption, ref outRows);
                            skipRows += outRows;
                            // A page with fewer rows than RowsPerPage is the last one. A page that
                            // gets no rows at all, as with an empty table, is still finished and
                            // then ends the loop; with 0 rows that gives one page holding only the
                            // layout.
                            if (tableOption.CurrentPageRows.Count < tableOption.RowsPerPage)
                            {
                                endOfTable = true;
                            }
                        }
                        else
                        {
                            isBreak = true;
                        }
                    }
                    else
                    {
                        endOfTable = true;
                    }
                    document.EndPage();
                    if (isBreak)
                    {
                        break;
                    }
                    // The loop also stops after maxPageCount pages, so 40 rows at 20 per page end
                    // after page two even though page two was full.
                    pageCount++;
                }
                while (pageCount <= maxPageCount && !endOfTable);
                document.Close();
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Error creating pdf file " + fileName, ex);
        }
    }

    /// <summary>
    /// Draws a layout aid when the page section's draw-grid is true: dashed lines every 5 mm (about
    /// 14.17 points), every eighth line, that is every 40 mm, in a stronger colour, with millimetre
    /// labels along the top and left edges and repeated every 40 mm across the page. On A4
    /// portrait, 841.89 / 14.17 gives 59 steps, so modY is 7 and each vertical line gets six
    /// repeated labels below the top one.
    /// </summary>
    private void DrawGrid(ref SKCanvas canvas, SKSize pageSize)
    {
        SKPoint? skPoint = new SKPoint(ToPx(5f), ToPx(5f));
        using SKPaint paint = new SKPaint
        {
            Color = SKColors.LightGray,
            StrokeWidth = 1f,
            PathEffect = SKPathEffect.CreateDash([1f, 1f], 5f),
            TextSize = 6f
        };
        float stepX = skPoint.Value.X;
        float stepY = skPoint.Value.Y;
        int modY = (int)(pageSize.Height / stepY)/ 8;
        int modX = (int)(pageSize.Width / stepX) / 8;
        int i = 0;

        // Vertical lines
        for (float x = 0; x < pageSize.Width; x += stepX)
        {
            float xMm = ToMm(x);
            if (i % 8 == 0)
            {
                paint.Color = SKColors.Brown;
            }
            else
            {
                paint.Color = SKColors.LightGray;
            }
            canvas.DrawLine(x, 0, x, pageSize.Height, paint); // Vertical line

            // Header text
            paint.Color = SKColors.Brown;
            // Labels show the line's position converted back to whole millimetres, drawn just
            // right of the line near the top edge.
            canvas.DrawText(xMm.ToString("0"), x + 2, 5, paint);

            // Text
            paint.Color = SKColors.LightGray;
            for (int j = 1; j < modY; j++)
            {

                float yValue = (8 * j) * skPoint.Value.Y; // Y value
                canvas.DrawText(xMm.ToString("0"), x + 2, yValue + 5, paint);
            }
            i++;
        }

        // Horizontal lines
        i = 0;
        for (float y = 0; y < pageSize.Height; y += stepY)
        {
            float yMm = ToMm(y);
            if (i % 8 == 0)
            {
                paint.Color = SKColors.DarkSalmon;
            }
            else
            {
                paint.Color = SKColors.LightGray;
            }
            canvas.DrawLine(0, y, pageSize.Width, y, paint); // Horizontal line

            // Header text
            paint.Color = SKColors.DarkSalmon;
            canvas.DrawText(yMm.ToString("0"), 2, y - 2, paint);

            // Text
            paint.Color = SKColors.LightGray;
            for (int j = 1; j < modX; j++)
            {

                float xValue = (8 * j) * skPoint.Value.X; // X value
                canvas.DrawText(yMm.ToString("0"), xValue + 2, y - 2, paint);
            }
            i++;
        }
    }

    /// <summary>
    /// Draws the frame and column separators of a table. The table's rect is required, and a
    /// missing or unparsable one throws. Nothing is drawn unless draw-border parses as true, and a
    /// negative border-width turns it off again.
    /// </summary>
    private void DrawTableBorder(ref SKCanvas canvas, int tableIndex = 0)
    {
        if (PageInfo == null)
        {
            return;
        }
        SKPaint paint = new SKPaint
        {
            Color = SKColors.Black,
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke
        };
        QXFormTableDataItem currTable = TableDataItemList[tableIndex];
        ArgumentNullException.ThrowIfNull(currTable.Properties, "Table properties is null");
        string info = GetPropertyString("rect", currTable.Properties);
        if (string.IsNullOrEmpty(info))
        {
            throw new Exception("rect not found in properties");
        }
        if (!TryGetRect(info, out SKRect? rect))
        {
            throw new Exception("rect not found in properties");
        }
        bool rectStroke = false;
        int strokeWidth = 0;
        if (!rect.HasValue)
        {
            return;
        }
        if (TryGetProperty<bool>("draw-border", currTable.Properties, out var result))
        {
            if (TryGetProperty<int>("border-width", currTable.Properties, out strokeWidth) && strokeWidth < 0)
            {
                result = false;
            }
            rectStroke = result;
            if (result)
            {
                if (strokeWidth > 0)
                {
                    paint.StrokeWidth = strokeWidth;
                }
                // The table's own border-color wins; otherwise the page's border colour is used.
                if (TryGetProperty<string>("border-color", currTable.Properties, out var borderColor))
                {
                    paint.Color = QXFormColor.Parse(borderColor);
                }
                else
                {
                    paint.Color = PageInfo.BorderColor;
                }
                // This assignment decides the final width: the border-width value, or 0 when it is
                // absent or does not parse, which Skia draws as a one-pixel hairline.
                paint.StrokeWidth = strokeWidth;
                if (TryGetProperty<string>("border-style", currTable.Properties, out var borderStyle))
                {
                    paint.PathEffect = QXFormLineStyle.FromString(borderStyle);
                }

                canvas.DrawRect(rect.Value, paint);
                // Draw column separators
                List<object> columnsGroup = currTable.Properties.Find(x => x.Key == "columns").Value as List<object>;

                if (columnsGroup != null)
                {
                    // Separators walk the column widths from the table's left edge and draw after
                    // every column but the last. Widths 20mm, 30mm and 40mm on a table starting at
                    // 28.35 give lines at about 85.04 and 170.08 points; a column whose width does
                    // not parse adds no offset and draws no line.
                    SKPoint p = rect.Value.Location;
                    SKPoint p1 = p;
                    SKPoint p2 = p;
                    p1.Offset(0, rect.Value.Height);
                    int i = 0;
                    int c = columnsGroup.Count;
                    foreach (List<KeyValuePair<string, object>> column in columnsGroup)
                    {
                        string strWidth = GetPropertyValue<string>("width", column);
                        float width = 0;
                        if (!string.IsNullOrEmpty(strWidth) && TryGetValue(strWidth, out var fWidth))
                        {
                            width = fWidth.Value;
                            p2 = p;
                            p.Offset(width, 0);
                            p1.Offset(width, 0);
                            if (rectStroke && i < c - 1)
                                canvas.DrawLine(p, p1, paint);
                        }
                        i++;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Draws the current page slice of the data rows from the row template; drawedRowCount counts
    /// the rows drawn.
    /// </summary>
    private void DrawTableData(ref SKCanvas canvas, QXDrawTableData option, ref int drawedRowCount)
    {

        ArgumentNullException.ThrowIfNull(option, "DrawTableData option is null");
        QXFormTableDataItem currTable = TableDataItemList[option.TableIndex];
        float fontSize = PageInfo.FontSize;
        // The table's own font-size and font-name replace the page's; the weight always comes from
        // the page.
        if (TryGetProperty<float>("font-size", currTable.Properties, out var fSize))
        {
            fontSize = fSize;
        }
        string fontName = PageInfo.FontName;
        if (TryGetProperty<string>("font-name", currTable.Properties, out var fName))
        {
            fontName = fName;
        }
        SKPaint paint = new SKPaint
        {
            Color = SKColors.Black,
            TextSize = fontSize,
            Typeface = SKTypeface.FromFamilyName(fontName, PageInfo.FontWeight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
        };
        // The first row's text box is one line plus 8 points high; after each row the box height
        // becomes that row's tallest cell.
        float headerHeight = paint.FontSpacing + 8f;
        if (option.CurrentPageRows == null || option.CurrentPageRows.Count == 0)
        {
            return;
        }
        if (option.Columns == null || option.Columns.Count == 0)
        {
            return;
        }
        try
        {
            // Rows start at the table's top, inset by GAP on the left and right.
            SKRect rectContent = new SKRect(option.TableRect.Value.Left + GAP, option.TableRect.Value.Top, option.TableRect.Value.Right - GAP, option.TableRect.Value.Top + headerHeight + GAP);
            drawedRowCount = 0;
            foreach (List<KeyValuePair<string, object>> item in option.CurrentPageRows)
            {
                float maxHeight = 0f;
                SKPoint p = rectContent.Location;
                SKPoint p1 = rectContent.Location;
                foreach (List<KeyValuePair<string, object>> column in option.Columns)
                {
                    string colName = GetPropertyValue<string>("name", column);
                    if (colName != null)
                    {
                        string textResult = "";
                        string varResult = "";
                        string varRowTemplate;
                        // A column prints only when the row template has an entry under its name
                        // containing placeholders; a template without any {{...}} leaves the cell
                        // empty.
                        if (TryGetProperty<string>(colName, option.RowTemplate, out varRowTemplate) && IsExistVariable(varRowTemplate))
                        {
                            varResult = varRowTemplate;
                            foreach (Match match in Regex.Matches(varResult, @"(\{\{(.+?)\}\})", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                            {
                                string textRowValue = "";
                                string varNameRow = match.Value;
                                // Check for format specifier
                                if (TryGetFormattedVariable(varNameRow, out string varNameOnly, out string format))
                                {
                                    varNameRow = varNameOnly;
                                }
                                // A field the row lacks gives null, and Replace with null removes
                                // the placeholder, so "{{qty}} pcs" with no qty prints "pcs" after
                                // the trim.
                                if (TryGetProperty<string>(varNameRow, item, out textRowValue))
                                {
                                    // Apply format if specified
                                    if (!string.IsNullOrEmpty(format) && !string.IsNullOrEmpty(textRowValue))
                                    {
                                        textRowValue = FormatVariableValue(textRowValue, format);
                                    }
                                }
                                varResult = varResult.Replace(match.Value, textRowValue);
                            }
                            textResult = varResult.Trim();
                        }
                        string strWidth = GetPropertyValue<string>("width", column);
                        string strDataAlignment = GetPropertyValue<string>("data-alignment", column);
                        float width = 0;
                        // Cells are laid out left to right by the column widths: with the table's
                        // left at 28.35 and a first column of 20mm, the first cell box runs from
                        // 32.35 to about 81.04, its width reduced by twice GAP.
                        if (!string.IsNullOrEmpty(strWidth) && TryGetValue(strWidth, out var fWidth))
                        {
                            width = fWidth.Value;
                            p1 = p;
                            p.Offset(width, 0);
                        }
                        // Skip printing of empty cells
                        if (!string.IsNullOrEmpty(textResult))
                        {
                            SKRect txtRect = QXFormTextHelper.DrawTextBlock(ref canvas, ref paint, textResult, new SKRect(p1.X, p1.Y, p1.X + width - GAP - GAP, p1.Y + headerHeight), QXFormTextAlignConvertor.FromString(strDataAlignment));
                            if (txtRect.Height > maxHeight)
                                maxHeight = txtRect.Height;
                        }
                    }
                }
                // Every row in the slice counts as drawn, even one whose cells are all empty;
                // CreatePdfAsync adds the count to skipRows. An exception stops the rest of the
                // page, is logged, and leaves the count at the rows finished before it.
                drawedRowCount++;
                // The next row starts below this row's tallest cell plus GAP; a row of empty cells
                // moves down by GAP alone.
                rectContent.Offset(0, maxHeight + GAP);
                headerHeight = maxHeight;
            }
        }
        catch (Exception ex)
        {
            QXLog.AddErrLogAsync("QXForm::DrawTableData() -->" + ex.Message).Wait();
        }
    }
    private void DrawTableData2(ref SKCanvas canvas, QXDrawTableData option, ref int drawedRowCount)
    {
        ArgumentNullException.ThrowIfNull(option, "DrawTableData option is null");
        SKPaint paint = new SKPaint
        {
            Color = SKColors.Black,
            TextSize = PageInfo.FontSize,
            Typeface = SKTypeface.FromFamilyName(PageInfo.FontName, PageInfo.FontWeight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
        };
        float headerHeight = paint.FontSpacing + 8f;
        if (option.CurrentPageRows == null || option.CurrentPageRows.Count == 0)
        {
            return;
        }
        if (option.Columns == null || option.Columns.Count == 0)
        {
            return;
        }
        try
        {
            SKRect rectContent = new SKRect(option.TableRect.Value.Left + GAP, option.TableRect.Value.Top, option.TableRect.Value.Right - GAP, option.TableRect.Value.Top + headerHeight + GAP);
            drawedRowCount = 0;
            foreach (List<KeyValuePair<string, object>> item in option.CurrentPageRows)
            {
                float maxHeight = 0f;
                SKPoint p = rectContent.Location;
                SKPoint p1 = rectContent.Location;
                foreach (List<KeyValuePair<string, object>> column in option.Columns)
                {
                    string textResult = GetPropertyValue<string>("text-result", column);
                    string strWidth = GetPropertyValue<string>("width", column);
                    string strDataAlignment = GetPropertyValue<string>("data-alignment", column);
                    float width = 0;
                    if (!string.IsNullOrEmpty(strWidth) && TryGetValue(strWidth, out var fWidth))
                    {
                        width = fWidth.Value;
                        p1 = p;
                        p.Offset(width, 0);
                    }
                    if (!string.IsNullOrEmpty(textResult))
                    {
                        SKRect txtRect = QXFormTextHelper.DrawTextBlock(ref canvas, ref paint, textResult, new SKRect(p1.X, p1.Y, p1.X + width - GAP, p1.Y + headerHeight), QXFormTextAlignConvertor.FromString(strDataAlignment));
                        if (txtRect.Height > maxHeight)
                            maxHeight = txtRect.Height;
                    }
                }
                drawedRowCount++;
                rectContent.Offset(0, maxHeight + GAP);
                headerHeight = maxHeight;
            }
        }
        catch (Exception ex)
        {
            QXLog.AddErrLogAsync("QXForm::DrawTableData() -->" + ex.Message).Wait();
        }
    }
}

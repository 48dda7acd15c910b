/*
 * Describes the page settings a form is drawn with and turns color names into SkiaSharp colors.
 * QXFormPage is a record. Its default constructor fills in portrait A4, Arial 14, a 1-unit black
 * solid border and millimetres. Its protected copy constructor is what record with-expressions use
 * to copy every backing field. QXFormMeta carries PDF metadata on its own, and QXFormColor maps a
 * fixed set of names and hex codes before falling back to SkiaSharp's parser.
 */
using SkiaSharp;

namespace CYTEVIO
{
    /// <summary>
    /// 不直接使用 SKDocumentPdfMetadata
    /// SKDocumentPdfMetadata 
    /// Creator 指文档的创建者，通常是创建文档时使用的软件或工具
    /// Keywords 指文档的关键字，用于搜索和分类
    /// Producer 指文档的生成器，通常是创建 PDF 文件时使用的库或工具
    /// Subject 指文档的主题或主要内容，通常用于描述文档的主要讨论点     
    /// Title 指文档的标题，通常是文档的主要名称
    /// Author 指文档的作者，通常是创建文档的人    
    /// CreationDate 指文档的创建日期，通常是文档被创建的日期和时间    
    /// ModDate 指文档的最后修改日期，通常是文档最后一次被修改的日期和时间    
    /// </summary>
    public class QXFormMeta
    {
        public SKDocumentPdfMetadata? MetaData { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone starts with the same MetaData as this
        /// object.
        /// </summary>
        public QXFormMeta Clone() => (QXFormMeta)MemberwiseClone();
    }

    public record QXFormPage
    {
        private string _orientation;
        private string _paperSize;
        /// <summary>
        /// Nullable and left null by the default constructor, so readers must handle a page with no
        /// size set.
        /// </summary>
        private SKSize? _size;
        private SKColor _backgroundColor;
        private string _fontName;
        private SKFontStyleWeight _fontWeight;
        /// <summary>
        /// The default constructor does not assign this, so it keeps the enum's default value.
        /// </summary>
        private SKFontStyleSlant _fontSlant;
        private float _fontSize;
        private float _borderWidth;
        private SKColor _borderColor;
        /// <summary>
        /// SKPathEffect is a reference type, so copies made through the copy constructor share one
        /// instance with the original.
        /// </summary>
        private SKPathEffect _borderEffect;
        private string _defaultUnit;

        public string Orientation
        {
            get => _orientation;
            set => _orientation = value;
        }

        public string PaperSize
        {
            get => _paperSize;
            set => _paperSize = value;
        }

        public SKSize? Size
        {
            get => _size;
            set => _size = value;
        }

        public SKColor BackgroundColor
        {
            get => _backgroundColor;
            set => _backgroundColor = value;
        }

        public string FontName
        {
            get => _fontName;
            set => _fontName = value;
        }

        public SKFontStyleWeight FontWeight
        {
            get => _fontWeight;
            set => _fontWeight = value;
        }

        public SKFontStyleSlant FontSlant
        {
            get => _fontSlant;
            set => _fontSlant = value;
        }

        public float FontSize
        {
            get => _fontSize;
            set => _fontSize = value;
        }

        public float BorderWidth
        {
            get => _borderWidth;
            set => _borderWidth = value;
        }

        public SKColor BorderColor
        {
            get => _borderColor;
            set => _borderColor = value;
        }

        public SKPathEffect BorderEffect
        {
            get => _borderEffect;
            set => _borderEffect = value;
        }

        public string DefaultUnit
        {
            get => _defaultUnit;
            set => _defaultUnit = value;
        }

        public QXFormPage()
        {
            _orientation = "portrait";
            _paperSize = "A4";
            _backgroundColor = SKColors.Empty;
            _fontName = "Arial";
            _fontWeight = SKFontStyleWeight.Normal;
            _fontSize = 14f;
            _borderWidth = 1f;
            _borderColor = SKColors.Black;
            // The border style comes from QXFormLineStyle by name, so the default border is
            // whatever that helper returns for solid.
            _borderEffect = QXFormLineStyle.FromString("solid");
            _defaultUnit = "mm";
        }

        /// <summary>
        /// Record copy constructor used by with-expressions. Every field is copied by assignment
        /// here, so a new field must also be added here or copies will hold its default instead.
        /// </summary>
        protected QXFormPage(QXFormPage original)
        {
            this._orientation = original._orientation;
            this._paperSize = original._paperSize;
            this._size = original._size;
            this._backgroundColor = original._backgroundColor;
            this._fontName = original._fontName;
            this._fontWeight = original._fontWeight;
            this._fontSlant = original._fontSlant;
            this._fontSize = original._fontSize;
            this._borderWidth = original._borderWidth;
            this._borderColor = original._borderColor;
            this._borderEffect = original._borderEffect;
            this._defaultUnit = original._defaultUnit;
        }
    }

    public static class QXFormColor
    {
        /// <summary>
        /// 支持的颜色
        /// </summary>
        public static SKColor Parse(string color)
        {
            // Matching is exact and case-sensitive. red or #FF0000 give SKColors.Red, while Red or
            // #ff0000 fall through to SKColor.Parse.
            return color switch
            {
                "#000000" or "black" => SKColors.Black,
                "#FFFFFF" or "white" => SKColors.White,
                "#FF0000" or "red" => SKColors.Red,
                "#00FF00" or "green" => SKColors.Green,
                "#0000FF" or "blue" => SKColors.Blue,
                "#FFFF00" or "yellow" => SKColors.Yellow,
                "#A52A2A" or "brown" => SKColors.Brown,
                "#808080" or "gray" => SKColors.Gray,
                "#A9A9A9" or "darkgray" => SKColors.DarkGray,
                "#D3D3D3" or "lightgray" => SKColors.LightGray,
                _ => SKColor.Parse(color),
            };
        }

    }
}

// Replacement for the SkiaSharp.TextBlocks package (not served by NuGet here): lays a text out in
// a rectangle, word-wrapped or cut to one line, and draws it with SkiaSharp.
using SkiaSharp.TextBlocks.Enum;

namespace SkiaSharp.TextBlocks.Enum
{
    public enum LineBreakMode
    {
        Balanced = 0,
        Trim = 1
    }

    public enum FlowDirection
    {
        LeftToRight = 0,
        RightToLeft = 1
    }
}

namespace SkiaSharp.TextBlocks
{
    public class Font(float textSize, bool bold)
    {
        public float TextSize { get; } = textSize;
        public bool Bold { get; } = bold;
    }

    public class TextBlock(Font font, SKColor color, string text, LineBreakMode lineBreakMode)
    {
        public Font Font { get; } = font;
        public SKColor Color { get; } = color;
        public string Text { get; } = text;
        public LineBreakMode LineBreakMode { get; } = lineBreakMode;
        public bool IsDrawTextRegion { get; set; }
    }

    public static class TextBlockExtensions
    {
        /// <summary>
        /// Draws the block inside rect and returns the rectangle that its lines took.
        /// </summary>
        public static SKRect DrawTextBlock(this SKCanvas canvas, TextBlock block, SKRect rect, SKColor? background, FlowDirection flowDirection)
        {
            using var paint = new SKPaint
            {
                Color = block.Color,
                TextSize = block.Font.TextSize,
                IsAntialias = true,
                Typeface = SKTypeface.FromFamilyName(null, block.Font.Bold ? SKFontStyle.Bold : SKFontStyle.Normal)
            };
            var lines = Layout(paint, block.Text ?? "", rect.Width, block.LineBreakMode);
            float width = lines.Count == 0 ? 0 : lines.Max(l => paint.MeasureText(l));
            var region = new SKRect(rect.Left, rect.Top, rect.Left + width, rect.Top + lines.Count * paint.FontSpacing);
            if (flowDirection == FlowDirection.RightToLeft)
            {
                region = new SKRect(rect.Right - width, region.Top, rect.Right, region.Bottom);
            }
            if (background.HasValue)
            {
                using var fill = new SKPaint { Color = background.Value, Style = SKPaintStyle.Fill };
                canvas.DrawRect(region, fill);
            }
            float baseline = rect.Top - paint.FontMetrics.Ascent;
            foreach (var line in lines)
            {
                float x = flowDirection == FlowDirection.RightToLeft ? rect.Right - paint.MeasureText(line) : rect.Left;
                canvas.DrawText(line, x, baseline, paint);
                baseline += paint.FontSpacing;
            }
            if (block.IsDrawTextRegion)
            {
                using var outline = new SKPaint { Color = SKColors.Red, Style = SKPaintStyle.Stroke };
                canvas.DrawRect(region, outline);
            }
            return region;
        }

        private static List<string> Layout(SKPaint paint, string text, float width, LineBreakMode mode)
        {
            var lines = new List<string>();
            if (mode == LineBreakMode.Trim)
            {
                string line = text.Replace('\n', ' ');
                while (line.Length > 0 && paint.MeasureText(line) > width) line = line[..^1];
                lines.Add(line);
                return lines;
            }
            foreach (var paragraph in text.Split('\n'))
            {
                string current = "";
                foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string next = current.Length == 0 ? word : current + " " + word;
                    if (current.Length > 0 && paint.MeasureText(next) > width)
                    {
                        lines.Add(current);
                        current = word;
                    }
                    else
                    {
                        current = next;
                    }
                }
                lines.Add(current);
            }
            return lines;
        }
    }
}

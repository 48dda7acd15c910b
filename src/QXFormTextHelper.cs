/*
 * Provides three ways to draw a string with a QXFormTextAlign: a text block laid out inside a
 * rectangle, a single line anchored at a point, and a single line placed inside a rectangle by its
 * measured width. The static IsDrawTextRegion switch is shared by every caller and copied onto
 * each text block.
 */
using SkiaSharp;
using SkiaSharp.TextBlocks;
using SkiaSharp.TextBlocks.Enum;

namespace CYTEVIO
{
    public class QXFormTextHelper
    {
        public static bool IsDrawTextRegion { get; set; } = false;

        /// <summary>
        /// Center alignment is expressed as the Trim line-break mode and Right as right-to-left
        /// flow, while Left keeps Balanced and left-to-right. The block takes its text size and
        /// color from the paint, and the returned rectangle is what callers use to measure the
        /// drawn height.
        /// </summary>
        public static SKRect DrawTextBlock(ref SKCanvas canvas, ref SKPaint paint, string text, SKRect rect, QXFormTextAlign align = QXFormTextAlign.Left)
        {
            LineBreakMode mode = LineBreakMode.Balanced;
            FlowDirection flowDir = FlowDirection.LeftToRight;
            if(align==QXFormTextAlign.Center)
            {
                mode = LineBreakMode.Trim;
            }
            else if(align ==QXFormTextAlign.Right)
            {
                flowDir=FlowDirection.RightToLeft;
            }

            var block = new TextBlock(new SkiaSharp.TextBlocks.Font(paint.TextSize, false), paint.Color, text, mode);
            block.IsDrawTextRegion = IsDrawTextRegion;

            return canvas.DrawTextBlock(block, rect, null, flowDir);
        }

        public static void DrawText(ref SKCanvas canvas, ref SKPaint paint, string text, SKPoint point, QXFormTextAlign align)
        {
            // point is the anchor: left text starts there, centered text has its middle there and
            // right text ends there. Example: a width of 60 at x=100 starts centered text at 70
            // and right text at 40. Any other alignment value draws nothing.
            float width = paint.MeasureText(text);

            switch (align)
            {
                case QXFormTextAlign.Left:
                    canvas.DrawText(text, point.X, point.Y, paint);
                    break;
                case QXFormTextAlign.Center:
                    point.Offset(-width / 2, 0);
                    canvas.DrawText(text, point.X, point.Y, paint);
                    break;
                case QXFormTextAlign.Right:
                    point.Offset(-width, 0);
                    canvas.DrawText(text, point.X, point.Y, paint);
                    break;

            }
        }

        public static void DrawTextInRect(ref SKCanvas canvas, ref SKPaint paint, string text, SKRect rect, QXFormTextAlign align)
        {
            float width = paint.MeasureText(text);
            float height = paint.TextSize;
            // The baseline sits one text size below the top, so the text stands inside the rect.
            SKPoint point = rect.Location;
            point.Offset(0, height);

            switch (align)
            {
                case QXFormTextAlign.Left:
                    canvas.DrawText(text, point.X, point.Y, paint);
                    break;
                case QXFormTextAlign.Center:
                    // Example: a 200-wide rect and 60-wide text start centered text 70 in and
                    // right text 140 in; text wider than the rect gives a negative offset and
                    // starts left of the rect.
                    point.Offset((rect.Width - width) / 2, 0);
                    canvas.DrawText(text, point.X, point.Y, paint);
                    break;
                case QXFormTextAlign.Right:
                    point.Offset(rect.Width - width, 0);
                    canvas.DrawText(text, point.X, point.Y, paint);
                    break;

            }
        }
    }
}

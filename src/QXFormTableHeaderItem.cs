/*
 * Draws a table header row: a text cell for each entry in the "columns" property, laid out left to
 * right from the rect's top-left corner, plus optional vertical separators, an optional border
 * around the whole rect, and optional header lines above and below the text. Draw first sets up
 * the border paint and font size, then DrawHeaderText lays out the columns and passes the tallest
 * text height back through its ref parameter, which later positions the header lines. The
 * IsDrawBorder and IsDrawHeaderLine fields keep their values on the instance between calls. Both
 * paints are clones that are disposed at the end.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace CYTEVIO
{
    public class QXFormTableHeaderItem : QXFormItem
    {
        /// <summary>
        /// Padding added above and below the text line when the starting header height is computed;
        /// it also insets each text cell from the top.
        /// </summary>
        const int GAP = 4;
        /// <summary>
        /// These flags change only when their property is present on a call and are never reset, so
        /// a value set in an earlier Draw carries over when the property is absent.
        /// </summary>
        bool IsDrawBorder = false;
        bool IsDrawHeaderLine = false;
        public override void Draw(ref SKCanvas canvas, ref SKPaint paint)
        {
            ArgumentNullException.ThrowIfNull(Properties, "Properties");

            string? rect = GetPropertyString("rect");

            if (string.IsNullOrEmpty(rect))
            {
                throw new Exception("rect not found in properties");
            }

            SKRect? rc;
            // Unlike other items, a rect that does not parse also throws here, because every later
            // step needs its coordinates.
            if (!QXForm.TryGetRect(rect, out rc))
            {
                throw new Exception("rect not found in properties");
            }

            SKPaint newPaint = paint.Clone();
            newPaint.Style = SKPaintStyle.Stroke;


            SKPaint textPaint = paint.Clone();

            float defFontSize = FormParent!.PageInfo.FontSize;
            float fontSize;
            if (QXForm.TryGetProperty<float>("font-size", Properties, out fontSize))
            {
                defFontSize = fontSize;
            }

            textPaint.TextSize = defFontSize;
            // Example: a font spacing of 14 gives a starting header height of 14 + 4 + 4 = 22,
            // which DrawHeaderText may raise to the tallest text block.
            float headerHeight = textPaint.FontSpacing + GAP + GAP;

            int nborder = 0;

            bool bDrawborder;
            // border-width is read only when draw-border is present. A negative width turns the
            // border off, and a positive one sets the stroke width before the column separators
            // are drawn with this paint.
            if (QXForm.TryGetProperty<bool>("draw-border", Properties, out bDrawborder))
            {
                if (QXForm.TryGetProperty<int>("border-width", Properties, out nborder))
                {
                    if (nborder < 0)
                        bDrawborder = false;
                }

                IsDrawBorder = bDrawborder;

                if (nborder > 0)
                {
                    newPaint.StrokeWidth = nborder;
                }
            }
            // Column separators are drawn inside DrawHeaderText with this paint, so the stroke
            // width must be set first. That method also applies the header-line color and style to
            // the paint, which the border step below then overrides.
            DrawHeaderText(ref canvas, rc, ref newPaint, ref textPaint, ref headerHeight);

            // The outer border covers the whole rect, not only the header band. Its stroke width
            // is border-width, which stays 0 when no width was given.
            if (bDrawborder)
            {
                string? borderColorString;
                if (QXForm.TryGetProperty<string>("border-color", Properties, out borderColorString))
                {
                    newPaint.Color = QXFormColor.Parse(borderColorString!);
                }
                else
                {
                    newPaint.Color = FormParent!.PageInfo.BorderColor;
                }

                newPaint.StrokeWidth = nborder;



                string? styleString;

                if (QXForm.TryGetProperty<string>("border-style", Properties, out styleString))
                {
                    newPaint.PathEffect = QXFormLineStyle.FromString(styleString!);
                }

                SKRect srcRect = rc!.Value;
                canvas.DrawRect(srcRect, newPaint);

            }

            bool bDrawHeaderLine;
            if (QXForm.TryGetProperty<bool>("draw-header-line", Properties, out bDrawHeaderLine))
            {
                IsDrawHeaderLine = bDrawHeaderLine;
            }


            // Header lines are drawn only when the full border is off, so the two outlines never
            // both apply.
            if (!IsDrawBorder && IsDrawHeaderLine)
            {
                int headerLineWidth = 0;

                // A negative header-line-width clears bDrawborder and then fails the >= 0 test
                // below, so no header line is drawn.
                if (QXForm.TryGetProperty<int>("header-line-width", Properties, out headerLineWidth))
                {
                    if (headerLineWidth < 0)
                        bDrawborder = false;
                }

                string? borderColorString;
                if (QXForm.TryGetProperty<string>("header-line-color", Properties, out borderColorString))
                {
                    newPaint.Color = QXFormColor.Parse(borderColorString!);
                }
                else
                {
                    newPaint.Color = FormParent!.PageInfo.BorderColor;
                }

                string? styleString;
                if (QXForm.TryGetProperty<string>("header-line-style", Properties, out styleString))
                {
                    newPaint.PathEffect = QXFormLineStyle.FromString(styleString!);
                }

                // A zero width falls back to the page border width when that is positive. If
                // bDrawborder is still true, the header band is outlined as one rectangle of
                // height headerHeight; otherwise top and bottom lines are drawn, each only when
                // its own property is true.
                if (headerLineWidth >= 0)
                {
                    float lineWidth = headerLineWidth;

                    if (lineWidth == 0 && FormParent!.PageInfo.BorderWidth > 0)
                    {
                        lineWidth = FormParent.PageInfo.BorderWidth;
                    }

                    newPaint.StrokeWidth = lineWidth;

                    if (bDrawborder)
                    {
                        SKRect cellRc = new SKRect(rc.Value.Left, rc.Value.Top, rc.Value.Right, rc.Value.Top + headerHeight);
                        canvas.DrawRect(cellRc, newPaint);
                    }
                    else
                    {
                        SKPoint point = rc.Value.Location;
                        SKPoint point1 = new SKPoint(rc.Value.Right, point.Y);
                        bool bdraw;

                        if (QXForm.TryGetProperty<bool>("header-line-top", Properties, out bdraw))
                        {
                            if (bdraw)
                            {
                                canvas.DrawLine(point, point1, newPaint);
                            }
                        }

                        point = rc.Value.Location;
                        // The bottom line sits headerHeight below the top, using the height
                        // DrawHeaderText returned, so it moves down when the text takes more
                        // lines. Example: a top of y=100 and a height of 22 put the line at y=122.
                        point.Offset(0, headerHeight);
                        point1 = new SKPoint(rc.Value.Right, point.Y);
                        if (QXForm.TryGetProperty<bool>("header-line-bottom", Properties, out bdraw))
                        {
                            if (bdraw)
                            {
                                canvas.DrawLine(point, point1, newPaint);
                            }
                        }

                    }
                }

            }
            newPaint.Dispose();
            textPaint.Dispose();
        }

        /// <summary>
        /// Walks the columns in order, moving a cursor along by each column's width and drawing
        /// each text block within its column span. Through headerHeight it returns the largest
        /// returned block height, or the incoming height if that is larger, and leaves headerHeight
        /// as it was when there are no columns.
        /// </summary>
        void DrawHeaderText(
            ref SKCanvas canvas,
            SKRect? rect,
            ref SKPaint newPaint,
            ref SKPaint textPaint,
            ref float headerHeight)
        {
            float totalHeight = headerHeight;
            float textHeight = headerHeight;

            string? borderColorString;
            if (QXForm.TryGetProperty<string>("header-line-color", Properties, out borderColorString))
            {
                newPaint.Color = QXFormColor.Parse(borderColorString!);
            }
            else
            {
                newPaint.Color = FormParent!.PageInfo.BorderColor;
            }

            string? styleString;
            if (QXForm.TryGetProperty<string>("header-line-style", Properties, out styleString))
            {
                newPaint.PathEffect = QXFormLineStyle.FromString(styleString!);
            }

            // columns must be a List<object> whose entries are property lists; any other value
            // gives null and no cells are drawn, and an entry of another type makes the foreach
            // cast throw.
            List<object>? columns = Properties!.Find(x => x.Key == "columns").Value as List<object>;
            if (columns != null)
            {
                SKPoint point = rect!.Value.Location;
                SKPoint point1 = point;
                SKPoint topY = point;
                // topY follows the bottom edge of the rect, so separators run the full rect
                // height, not just the header band.
                topY.Offset(0, rect.Value.Height);
                int i = 0;
                int len = columns.Count;
                foreach (List<KeyValuePair<string, object>> column in columns)
                {
                    string w = QXForm.GetPropertyValue<string>("width", column);
                    string text = QXForm.GetPropertyValue<string>("text", column);
                    string align = QXForm.GetPropertyValue<string>("alignment", column);
                    float width = 0;
                    float? fwidth;
                    // A column without a width that parses leaves both cursors unchanged, so its
                    // text starts at the same left edge as the previous sized column and has zero
                    // width unless it is the last column.
                    if (!string.IsNullOrEmpty(w) && QXForm.TryGetValue(w, out fwidth))
                    {
                        width = fwidth.Value;
                        point1 = point;
                        point.Offset(width, 0);
                        topY.Offset(width, 0);
                        if (IsDrawBorder)
                        {
                            // No separator is drawn after the last column, which ends at the
                            // rect's right edge.
                            if (i < (len - 1))
                            {
                                canvas.DrawLine(point, topY, newPaint);
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(text))
                    {
                        // The last column stretches to the rect's right edge. Example: with a rect
                        // from x=0 to 300 and widths 100 and 80, column 0 spans 0–100 and column
                        // 1, being last, spans 100–300 rather than 100–180.
                        float r = i < (len - 1) ? (point1.X + width) : rect.Value.Right;

                        var size = QXFormTextHelper.DrawTextBlock(
                            ref canvas,
                            ref textPaint,
                            text,
                            new SKRect(
                                point1.X, point1.Y + GAP,
                                r, point1.Y + headerHeight
                            ),
                            QXFormTextAlignConvertor.FromString(align)
                        );
                        // Only the height of the returned size is compared; the block widths play
                        // no part.
                        if (size.Height > textHeight)
                        {
                            textHeight = size.Height;
                        }
                    }

                    ++i;
                }

                headerHeight = textHeight;
            }

        }

    }

}

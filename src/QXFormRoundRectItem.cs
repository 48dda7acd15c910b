/*
 * Draws a rounded rectangle the same way as the plain rectangle item: border-width, fill, color
 * and border-style are resolved in the same order and applied to a cloned paint, and the shape is
 * skipped when it is stroked with no positive width. The extra "radius" property supplies the
 * corner radii.
 */
using SkiaSharp;
using System;

namespace CYTEVIO
{
    public class QXFormRoundRectItem : QXFormItem
    {
        public override void Draw(ref SKCanvas canvas, ref SKPaint paint)
        {
            ArgumentNullException.ThrowIfNull(Properties, "Properties");

            string? rect = GetPropertyString("rect");

            if (string.IsNullOrEmpty(rect))
            {
                throw new Exception("rect not found in properties");
            }

            // An explicit border-width, including zero, overrides the page border width.
            float lineWidth = 0;

            float curWidth;
            if (QXForm.TryGetProperty<float>("border-width", Properties, out curWidth))
            {
                lineWidth = curWidth;
            }
            else
            {
                lineWidth = FormParent!.PageInfo.BorderWidth;
            }

            using SKPaint newPaint = paint.Clone();
            newPaint.Style = QXForm.GetPropertyValue<bool>("fill", Properties) ? SKPaintStyle.Fill : SKPaintStyle.Stroke;

            if (lineWidth > 0 || newPaint.Style == SKPaintStyle.Fill)
            {
                string? colorString;
                if (QXForm.TryGetProperty<string>("color", Properties, out colorString))
                {
                    newPaint.Color = QXFormColor.Parse(colorString!);
                }
                else
                {
                    newPaint.Color = FormParent!.PageInfo.BorderColor;
                }

                newPaint.StrokeWidth = lineWidth;

                // The corner radii default to 5 in both directions. A radius that parses as a
                // point sets x and y separately, so a point of (8,4) gives wider horizontal than
                // vertical rounding; a radius that does not parse keeps the defaults.
                float rx = 5;
                float ry = 5;
                string? radius;
                if (QXForm.TryGetProperty<string>("radius", Properties, out radius) && !string.IsNullOrEmpty(radius))
                {
                    SKPoint? pt;
                    if (QXForm.TryGetPoint(radius, out pt))
                    {
                        rx = pt.Value.X;
                        ry = pt.Value.Y;
                    }
                }

                string? styleString;
                if (QXForm.TryGetProperty<string>("border-style", Properties, out styleString))
                {
                    if (!string.IsNullOrEmpty(styleString) && styleString.ToLower() != "solid")
                    {
                        newPaint.PathEffect = QXFormLineStyle.FromString(styleString);
                    }
                }

                SKRect? rc;

                // A rect that does not parse draws nothing without error.
                if (QXForm.TryGetRect(rect, out rc))
                {
                    canvas.DrawRoundRect(rc.Value, rx, ry, newPaint);
                }
            }
        }
    }
}

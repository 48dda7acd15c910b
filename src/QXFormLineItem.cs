/*
 * Draws one straight line described by the "path" property, using a cloned paint so that width,
 * color and dash changes never reach the caller's paint.
 */
using QXLib;
using SkiaSharp;
using System;

namespace CYTEVIO
{
    public class QXFormLineItem : QXFormItem
    {
        public override void Draw(ref SKCanvas canvas, ref SKPaint paint)
        {
            ArgumentNullException.ThrowIfNull(Properties, "Properties");

            string? line = GetPropertyString("path");

            if (string.IsNullOrEmpty(line))
            {
                throw new Exception("path not found in properties");
            }

            using SKPaint newPaint = paint.Clone();
            string? ws = GetPropertyString("width");
            // -1 marks the width as unset. A missing or non-positive width falls back to the page
            // border width when that is positive; if neither is positive, the cloned paint keeps
            // its stroke width. float.Parse throws on a non-numeric width.
            float width = -1;
            if (!string.IsNullOrEmpty(ws))
            {
                width = float.Parse(ws);
            }

            if (width <= 0 && FormParent!.PageInfo.BorderWidth > 0)
            {
                width = FormParent.PageInfo.BorderWidth;
            }

            if (width > 0)
            {
                newPaint.StrokeWidth = width;
            }

            string? colorString;
            if (QXForm.TryGetProperty<string>("color", Properties, out colorString))
            {
                newPaint.Color = QXFormColor.Parse(colorString!);
            }
            else
            {
                newPaint.Color = FormParent!.PageInfo.BorderColor;
            }

            string? style = GetPropertyString("style");
            // "solid", in any letter case, keeps the paint's existing path effect; any other name
            // is handed to QXFormLineStyle.
            if (!string.IsNullOrEmpty(style) && style.ToLower() != "solid")
            {
                newPaint.PathEffect = QXFormLineStyle.FromString(style);
            }

            SKPoint? ptFrom;
            SKPoint? ptTo;

            // If path does not parse into two points, nothing is drawn and no error is raised.
            if (QXForm.TryGetLine(line, out ptFrom, out ptTo))
            {
                canvas.DrawLine(ptFrom.Value, ptTo.Value, newPaint);
            }
        }

    }
}

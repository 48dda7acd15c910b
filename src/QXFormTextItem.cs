/*
 * Draws a text item at a point or inside a rectangle, after optionally replacing {{name}}
 * placeholders with values from the parent form's page data. Font weight, color and size from the
 * properties are applied to a cloned paint, and QXFormTextHelper.DrawTextBlock lays the text out
 * with the chosen alignment.
 */
using SkiaSharp;
using SkiaSharp.TextBlocks;
using System;
using System.Text.RegularExpressions;

namespace CYTEVIO
{
    public class QXFormTextItem : QXFormItem
    {
        public override void Draw(ref SKCanvas canvas, ref SKPaint paint)
        {
            ArgumentNullException.ThrowIfNull(Properties, "Properties");

            string? text = GetPropertyString(GetTextPropertyName());
            string? fontSize = GetPropertyString("font-size");
            string? fontWeight = GetPropertyString("font-weight");
            string? color = GetPropertyString("color");
            string? alignment = GetPropertyString("alignment");
            // Substitution runs only when variant is true, a parent form exists and
            // QXForm.IsExistVariable accepts the text.
            bool bVariant = QXForm.GetPropertyValue<bool>("variant", Properties);
            if (bVariant)
            {
                if (FormParent != null && QXForm.IsExistVariable(text))
                {
                    string tmp_text = text!;
                    // The lazy .+? ends each match at its first closing braces, so two
                    // placeholders on one line stay separate.
                    var mathces = Regex.Matches(tmp_text, @"(\{\{(.+?)\}\})", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    foreach (Match match in mathces)
                    {
                        string kv = match.Value;
                        string vv = "";
                        try
                        {
                            object? ddv;
                            // The two braces on each side are stripped: "{{total}}" (length 9)
                            // gives Substring(2, 5), which is "total". An unknown name or a null
                            // value turns the placeholder into an empty string, and a lookup that
                            // throws is logged and also becomes empty.
                            if (FormParent.TryGetPageData(kv.Substring(2, kv.Length - 4), out ddv))
                            {
                                if (ddv != null)
                                    vv = ddv.ToString()!;
                            }
                        }
                        catch (Exception ex)
                        {
                            QXLib.QXLog.AddErrLogAsync("Error replacing variable " + kv + ": " + ex.Message).Wait();
                        }
                        // Replace swaps every occurrence, so when a placeholder appears twice, its
                        // later match finds nothing left to replace.
                        tmp_text = tmp_text.Replace(match.Value, vv);
                    }

                    text = tmp_text;
                }
            }

            QXFormTextAlign align = QXFormTextAlign.Left;
            if (!string.IsNullOrEmpty(alignment))
            {
                align = QXFormTextAlignConvertor.FromString(alignment);
            }

            string? rect = GetPropertyString("rect");
            string? position = GetPropertyString("position");

            // Without a position or a rect, the item draws nothing and raises no error.
            if (string.IsNullOrEmpty(position) && string.IsNullOrEmpty(rect))
            {
                return;
            }

            SKPaint newPaint = paint.Clone();
            newPaint.IsAntialias = true;
            if (!string.IsNullOrEmpty(fontWeight) && fontWeight.ToLower() == "bold")
            {
                newPaint.Typeface = SKTypeface.FromFamilyName(FormParent!.PageInfo.FontName, SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            }

            if (!string.IsNullOrEmpty(color))
            {
                newPaint.Color = QXFormColor.Parse(color!);
            }

            if (!string.IsNullOrEmpty(fontSize))
            {
                float size;
                // A font-size that is non-numeric or not positive keeps the inherited text size.
                if (float.TryParse(fontSize, out size) && size > 0)
                    newPaint.TextSize = size;
            }

            //Draw by Position x,y
            SKPoint? pt;
            // position wins over rect when it parses.
            if (!string.IsNullOrEmpty(position) && QXForm.TryGetPoint(position, out pt))
            {
                var p = pt!.Value;

                newPaint.TextEncoding = SKTextEncoding.Utf8;
                newPaint.IsAntialias = true;
                newPaint.Style = SKPaintStyle.Fill;

                float textWidth = newPaint.MeasureText(text ?? "");
                // Example: text measuring 120 at (10,20) with a font spacing of 16 gets the
                // rectangle (10,20)-(180,36), which is the measured width plus 50 and one line
                // tall.
                SKRect rc = new SKRect(p.X, p.Y, p.X + (textWidth + 50), p.Y + newPaint.FontSpacing);

                QXFormTextHelper.DrawTextBlock(ref canvas, ref newPaint, text!, rc, align);
            }
            else if (!string.IsNullOrEmpty(rect))
            {
                SKRect? rc;

                if (QXForm.TryGetRect(rect, out rc))
                {
                    SKRect rcDraw = rc.Value;
                    // A rect whose bottom is 0 is given one line of font spacing below its top;
                    // for example, a top of 40 with spacing 16 gives a bottom of 56.
                    if (rc.Value.Bottom == 0)
                    {
                        rcDraw = new SKRect(rc.Value.Left, rc.Value.Top, rc.Value.Right, rc.Value.Top + newPaint.FontSpacing);
                    }
                    QXFormTextHelper.DrawTextBlock(ref canvas, ref newPaint, text!, rcDraw, align);
                }
            }
        }
    }
}

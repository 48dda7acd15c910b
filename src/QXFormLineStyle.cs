/*
 * Turns a line style name into a SkiaSharp path effect for stroking: "dotted" and "dashed" give
 * dash patterns, while "solid", empty or unknown names give null, meaning an undashed line.
 */
using SkiaSharp;
using System;

namespace CYTEVIO
{
    public class QXFormLineStyle
    {
        public static SKPathEffect? FromString(string style)
        {
            if (string.IsNullOrEmpty(style))
            {
                return null;
            }

            SKPathEffect? effect;
            switch (style.ToLower())
            {
                case "solid":
                    effect = null;
                    break;
                case "dotted":
                    // Intervals {1, 1} alternate 1 unit drawn and 1 unit skipped, starting at
                    // phase 0; "dashed" uses 3 and 3.
                    effect = SKPathEffect.CreateDash(new float[] { 1, 1 }, 0);
                    break;
                case "dashed":
                    effect = SKPathEffect.CreateDash(new float[] { 3, 3 }, 0);
                    break;

                default:
                    effect = null;
                    break;
            }

            return effect;
        }
    }
}

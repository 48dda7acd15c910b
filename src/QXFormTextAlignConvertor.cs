/*
 * Converts text alignment names to QXFormTextAlign values and back, falling back to Left whenever
 * the input is blank or unknown, or the value is outside the three listed ones.
 */
using System;

namespace CYTEVIO
{
    public class QXFormTextAlignConvertor
    {
        public static QXFormTextAlign FromString(string align)
        {
            // Null, empty or whitespace-only input returns Left before ToLower runs, so a null
            // argument does not throw.
            if (string.IsNullOrWhiteSpace(align))
                return QXFormTextAlign.Left;

            QXFormTextAlign target_align;

            // Case is ignored, so "Center" and "CENTER" both give Center; a name with surrounding
            // spaces such as " right" matches nothing and falls to Left.
            switch (align.ToLower())
            {
                case "left":
                    target_align = QXFormTextAlign.Left;
                    break;
                case "center":
                    target_align = QXFormTextAlign.Center;
                    break;
                case "right":
                    target_align = QXFormTextAlign.Right;
                    break;
                default:
                    target_align = QXFormTextAlign.Left;
                    break;
            }

            return target_align;
        }

        public static string ToString(QXFormTextAlign align)
        {
            string target_align;
            switch (align)
            {
                case QXFormTextAlign.Left:
                    target_align = "left";
                    break;
                case QXFormTextAlign.Center:
                    target_align = "center";
                    break;
                case QXFormTextAlign.Right:
                    target_align = "right";
                    break;

                // Values other than Left, Center and Right are written as "left".
                default:
                    target_align = "left";
                    break;
            }

            return target_align;
        }
    }
}

/*
 * Maps form item kinds between their lowercase text names and QXFormItemType values in both
 * directions.
 */
using System;

namespace CYTEVIO
{
    public class QXFormItemTypeConvertor
    {
        public static QXFormItemType FromString(string type)
        {
            QXFormItemType target_type;
            // Matching ignores case, so "Image" and "IMAGE" both give Image; a null argument
            // throws here because ToLower is called on it.
            switch (type.ToLower())
            {
                case "text":
                    target_type = QXFormItemType.Text;
                    break;
                // Two spellings, "tableheader" and "table-header", both map to TableHeader, but
                // ToString writes back only "tableheader".
                case "tableheader":
                    target_type = QXFormItemType.TableHeader;
                    break;
                case "table-header":
                    target_type = QXFormItemType.TableHeader;
                    break;
                case "image":
                    target_type = QXFormItemType.Image;
                    break;
                case "line":
                    target_type = QXFormItemType.Line;
                    break;
                case "rect":
                    target_type = QXFormItemType.Rect;
                    break;
                case "roundrect":
                    target_type = QXFormItemType.RoundRect;
                    break;
                // The text "//" maps to Comment.
                case "//":
                    target_type = QXFormItemType.Comment;
                    break;
                // Any unrecognised name becomes None rather than raising an error.
                default:
                    target_type = QXFormItemType.None;
                    break;
            }

            return target_type;
        }

        /// <summary>
        /// Inverse of FromString: the name it returns for each listed kind parses back to that
        /// kind, while None and any other value come out as "none", which FromString maps to None
        /// again.
        /// </summary>
        public static string ToString(QXFormItemType type)
        {
            string target_type;
            switch (type)
            {
                case QXFormItemType.Text:
                    target_type = "text";
                    break;
                case QXFormItemType.TableHeader:
                    target_type = "tableheader";
                    break;
                case QXFormItemType.Image:
                    target_type = "image";
                    break;
                case QXFormItemType.Line:
                    target_type = "line";
                    break;
                case QXFormItemType.Rect:
                    target_type = "rect";
                    break;
                case QXFormItemType.RoundRect:
                    target_type = "roundrect";
                    break;
                case QXFormItemType.Comment:
                    target_type = "//";
                    break;
                default:
                    target_type = "none";
                    break;
            }

            return target_type;
        }
    }
}

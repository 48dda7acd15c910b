/*
 * Abstract base for a drawable form element: it holds a name, kind, layer, optional key/value
 * properties, parent form, visibility and language, and leaves drawing onto a SkiaSharp canvas
 * with a shared paint to each subclass.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace CYTEVIO
{
    public abstract class QXFormBaseItem
    {
        public string Name { get; set; } = "";
        public QXFormItemType Type { get; set; }
        public QXFormZOrder? ZOrder { get; set; } = QXFormZOrder.Foreground;

        public List<KeyValuePair<string, object>>? Properties { get; set; }

        public QXForm? FormParent { get; set; }
        public bool? Visible { get; set; } = true;
        public string Language { get; set; } = "";

        public string GetTextPropertyName()
        {
            // Builds the text property key for the item's language: Language "EN" gives "text-en",
            // and an empty Language gives plain "text".
            return "text" + (string.IsNullOrEmpty(Language) ? "" : "-" + Language.ToLower());
        }
        public abstract void Draw(ref SKCanvas canvas, ref SKPaint paint);
    }
}

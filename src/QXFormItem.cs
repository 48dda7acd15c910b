/*
 * Adds keyed property access and image-format lookup to form items, working on the inherited
 * Properties list of key/value pairs.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;

namespace CYTEVIO
{
    public abstract class QXFormItem : QXFormBaseItem
    {
        /// <summary>
        /// Replaces the first pair with a matching key in place, keeping its position, or appends a
        /// new pair, so repeated calls never add a duplicate key.
        /// </summary>
        public void SetProperty(string key, object value)
        {
            ArgumentNullException.ThrowIfNull(Properties, "Properties");
            int idx = Properties.FindIndex(x => x.Key == key);
            if (idx >= 0)
            {
                Properties[idx] = new KeyValuePair<string, object>(key, value);
            }
            else
            {
                Properties.Add(new KeyValuePair<string, object>(key, value));
            }
        }

        /// <summary>
        /// When no key matches, Find returns a default pair whose Value is null, so the result is
        /// null rather than an exception; a present key with a null value also gives null. Passing
        /// a list reads that list instead of Properties.
        /// </summary>
        public string? GetPropertyString(string key, List<KeyValuePair<string, object>>? properties = null)
        {
            if (properties == null)
                properties = Properties;

            ArgumentNullException.ThrowIfNull(properties, "properties");

            return properties.Find(x => x.Key == key).Value?.ToString();
        }

        public SKEncodedImageFormat GetEncodedImageFormat(string fileName)
        {
            string? extension = Path.GetExtension(fileName);
            ArgumentNullException.ThrowIfNull(extension, "extension");
            SKEncodedImageFormat format;
            // The extension is matched without regard to case, and an unknown or empty extension
            // falls back to Webp; for example, "logo.gif" gives Webp.
            switch (extension.ToLower())
            {
                case ".jpg":
                case ".jpeg":
                    format = SKEncodedImageFormat.Jpeg;
                    break;
                case ".png":
                    format = SKEncodedImageFormat.Png;
                    break;
                case ".webp":
                    format = SKEncodedImageFormat.Webp;
                    break;

                default:
                    format = SKEncodedImageFormat.Webp;
                    break;
            }

            return format;
        }
    }
}

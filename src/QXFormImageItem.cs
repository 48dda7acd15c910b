/*
 * Draws one bitmap onto the canvas from one of three sources read from the item's properties: an
 * http or https address fetched into memory, any other url value treated as a local file path, or
 * a base64 string in "raw". A url takes precedence over raw when both are set. Placement comes
 * from "position", which draws the bitmap at its own size with its top-left corner at that point,
 * or else from "rect", which stretches it to fill the rectangle. Every failure is rethrown
 * wrapped, with the source named in the message.
 */
using QXLib;
using SkiaSharp;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace CYTEVIO
{
    public class QXFormImageItem : QXFormItem
    {
        /// <summary>
        /// Downloads the whole response into a MemoryStream before decoding, so the decoder gets a
        /// seekable buffer that starts at the beginning. A new HttpClient is created and disposed
        /// on every call. Any exception, including a failed request, is rethrown with the url in
        /// its message, while a body that SkiaSharp cannot decode makes SKBitmap.Decode return null
        /// rather than throw.
        /// </summary>
        public async Task<SKBitmap?> GetHttpBitmapAsync(string url)
        {
            try
            {
                using var httpClient = new HttpClient();
                using Stream? stream = await httpClient.GetStreamAsync(url);
                if (stream != null)
                {
                    using MemoryStream memStream = new MemoryStream();
                    await stream.CopyToAsync(memStream);
                    // Rewind after the copy; without it Decode would start reading at the end of
                    // the buffer and find no data.
                    memStream.Seek(0, SeekOrigin.Begin);

                    return SKBitmap.Decode(memStream);
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                throw new Exception("Error on GetHttpBitmapAsync from " + url, ex);
            }
        }

        public override void Draw(ref SKCanvas canvas, ref SKPaint paint)
        {
            ArgumentNullException.ThrowIfNull(Properties, "Properties");

            string? rect = GetPropertyString("rect");
            string? position = GetPropertyString("position");
            string? imageUrl = GetPropertyString("url");
            string? raw = GetPropertyString("raw");
            // Either source is enough, and having neither is an error. Placement is checked next,
            // so a missing rect and position fails before any download starts.
            if (string.IsNullOrEmpty(imageUrl) && string.IsNullOrEmpty(raw))
            {
                throw new ArgumentNullException("imageUrl and raw not found in properties");
            }

            if (string.IsNullOrEmpty(rect) && string.IsNullOrEmpty(position))
            {
                throw new ArgumentNullException("rect or position not found in properties");
            }

            if (!string.IsNullOrEmpty(imageUrl))
            {
                if (imageUrl.StartsWith("http://", true, null) || imageUrl.StartsWith("https://", true, null))
                {
                    try
                    {
                        var task = GetHttpBitmapAsync(imageUrl);
                        // Draw is synchronous, so it blocks here until the download and decode
                        // finish.
                        task.Wait();

                        using SKBitmap? image = task.Result;
                        if (image != null)
                        {
                            QXLog.AddLog($"Image size {image.Width}x{image.Height}" + imageUrl).Wait();
                            SKPoint? point;
                            // position wins when it parses; otherwise rect is tried, and if that
                            // does not parse either, nothing is drawn and no error is raised.
                            // Example: a point of (10,20) and a 100x50 image fill the rectangle
                            // (10,20)-(110,70).
                            if (!string.IsNullOrEmpty(position) && QXForm.TryGetPoint(position, out point))
                            {
                                canvas.DrawBitmap(image, new SKRect(point.Value.X, point.Value.Y, point.Value.X + image.Width, point.Value.Y + image.Height), null);
                            }
                            else
                            {
                                SKRect? rc;
                                if (QXForm.TryGetRect(rect, out rc))
                                {
                                    canvas.DrawBitmap(image, rc.Value, null);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Error on create image from " + imageUrl, ex);
                    }

                }
                else
                {
                    var format = GetEncodedImageFormat(imageUrl);
                    QXLog.AddLog("Image local file" + imageUrl).Wait();

                    try
                    {
                        using SKBitmap bmp = SKBitmap.Decode(imageUrl);
                        QXLog.AddLog($"Image size {bmp?.Width}x{bmp?.Height}" + imageUrl).Wait();

                        // A file that cannot be decoded gives a null bitmap, so nothing is drawn
                        // and the size log above shows an empty width and height.
                        if (bmp != null)
                        {
                            SKPoint? point;
                            if (!string.IsNullOrEmpty(position) && QXForm.TryGetPoint(position, out point))
                                canvas.DrawBitmap(bmp, new SKRect(point.Value.X, point.Value.Y, point.Value.X + bmp.Width, point.Value.Y + bmp.Height), null);
                            else
                            {
                                SKRect? rc;
                                if (QXForm.TryGetRect(rect, out rc))
                                {
                                    canvas.DrawBitmap(bmp, rc.Value, null);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Error on create image from " + imageUrl, ex);
                    }

                }
            }
            else if (!string.IsNullOrEmpty(raw))
            {
                byte[] encodedRaw;
                try
                {
                    // Text that is not valid base64 throws here, and the catch below wraps it as a
                    // raw-data error.
                    encodedRaw = Convert.FromBase64String(raw);
                    if (encodedRaw != null)
                    {
                        using SKBitmap image = SKBitmap.Decode(encodedRaw);
                        if (image != null)
                        {
                            SKPoint? point;
                            if (!string.IsNullOrEmpty(position) && QXForm.TryGetPoint(position, out point))
                            {
                                canvas.DrawBitmap(image, new SKRect(point.Value.X, point.Value.Y, point.Value.X + image.Width, point.Value.Y + image.Height), null);
                            }
                            else
                            {
                                SKRect? rc;
                                if (QXForm.TryGetRect(rect, out rc))
                                {
                                    canvas.DrawBitmap(image, rc.Value, null);
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    throw new Exception("Error on create image from raw data", ex);
                }


            }

        }
    }
}

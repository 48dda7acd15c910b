/*
 * Shrinks an image file to fit a configured box and can also write a 200-pixel thumbnail, using
 * SkiaSharp. QXImgResize is filled through chained setters that write into its QXImgResizeOption.
 * Resize then decodes the input once and scales both outputs from that original bitmap. It encodes
 * them in the input's format at quality 80 and overwrites the target files. Results go to
 * QXLib.QXLog and to the boolean it returns.
 */
using SkiaSharp;
using System;
using System.IO;

namespace CYTEVIO
{
    public record QXImgResizeOption
    {
        public string OutputFileName { get; set; } = "";
        public string InputFileName { get; set; } = "";
        public string ThumbnailFileName { get; set; } = "";
        /// <summary>
        /// Width and Height bound the main output, and Resize also reads them to pick which side
        /// stays fixed.
        /// </summary>
        public int Width { get; set; } = 1200;
        public int Height { get; set; } = 1200;
    }

    public class QXImgResize
    {
        public QXImgResizeOption Option { get; set; } = new QXImgResizeOption();
    
        public const int DefaultWitdh = 1600;
        public const int DefaultHeight = 1000;


        public QXImgResize InputFileName(string inputFileName)
        {
            // The output defaults to the input path, so the source is overwritten unless
            // OutputFileName is called after this.
            Option.InputFileName = inputFileName;
            Option.OutputFileName = inputFileName;
            return this;
        }

        public QXImgResize OutputFileName(string outputFileName)
        {
            Option.OutputFileName = outputFileName;
            return this;
        }

        public QXImgResize ThumbnailFileName(string thumbnailFileName)
        {
            Option.ThumbnailFileName = thumbnailFileName;
            return this;
        }

        /// <summary>
        /// Uses the same file name in both folders; as with InputFileName, a later OutputFileName
        /// call overrides the output path.
        /// </summary>
        public QXImgResize Folder(string inFolder,string outFolder,string fileName)
        {
            Option.InputFileName = Path.Combine(inFolder,fileName);
            Option.OutputFileName = Path.Combine(outFolder, fileName);
            return this;
        }

        /// <summary>
        /// Orientation comes from the configured box, not from the image, and a square box (the
        /// 1200x1200 default) counts as landscape.
        /// </summary>
        private bool IsPortrait()
        {
            return Option.Height > Option.Width;
        }

        /// <summary>
        /// The format follows the input file's extension even when the output name has another one;
        /// a missing or unknown extension falls back to WebP.
        /// </summary>
        private SKEncodedImageFormat GetEncodedImageFormat(string fileName)
        {
            var extension = Path.GetExtension(fileName);
            ArgumentNullException.ThrowIfNull(extension, "extension");

            switch (extension.ToLower())
            {
                case ".jpg":
                case ".jpeg": return SKEncodedImageFormat.Jpeg;
                case ".png": return SKEncodedImageFormat.Png;
                case ".webp": return SKEncodedImageFormat.Webp;
                default: return SKEncodedImageFormat.Webp;
            }
        }

        public bool Resize()
        {

            if(File.Exists(Option.InputFileName))
            {
                SKEncodedImageFormat imageFormat = GetEncodedImageFormat(Option.InputFileName);
                try
                {
                    using (var decodeBitmap = SKBitmap.Decode(Option.InputFileName))
                    {
                        if(decodeBitmap != null) {
                            // Only images larger than the box on either side are scaled, and
                            // smaller ones leave the main output file untouched.
                            if (decodeBitmap.Width > Option.Width || decodeBitmap.Height>Option.Height)
                            {
                                int newWidth = Option.Width;
                                int newHeight = Option.Height;

                                // One side is set to the box size and the other is scaled by the
                                // image's aspect ratio with integer division. Example: a 1600x2400
                                // image in the default 1200x1200 box is not portrait, so newWidth
                                // = 1600*1200/2400 = 800 and newHeight = 1200.
                                if (IsPortrait())
                                {
                                    newHeight = (decodeBitmap.Height * Option.Width) / decodeBitmap.Width;
                                }
                                else
                                {
                                    newWidth = (decodeBitmap.Width * Option.Height) / decodeBitmap.Height;
                                }

                                using SKBitmap sizeResized = decodeBitmap.Resize(new SKImageInfo(newWidth, newHeight), SKFilterQuality.Medium);
                                using SKImage imageResized = SKImage.FromBitmap(sizeResized);
                                using SKData saveResizeFileData = imageResized.Encode(imageFormat, 80);

                                if (File.Exists(Option.OutputFileName))
                                {
                                    File.Delete(Option.OutputFileName);
                                }

                                using (var outputStream =
                                    new FileStream(Option.OutputFileName, FileMode.Create, FileAccess.Write))
                                {
                                    saveResizeFileData.SaveTo(outputStream);
                                }
                                QXLib.QXLog.AddLog("Resize => " + Option.OutputFileName);
                            }

                            // The thumbnail is made whenever a name is set, even if the main image
                            // was not resized, and always from the original decoded bitmap.
                            if(!string.IsNullOrEmpty(Option.ThumbnailFileName)) {
                                int newWidth = 200;
                                int newHeight = 200;
                                // The same rule applies in a 200 box: a 1600x2400 image under the
                                // default square box gives a width of 1600*200/2400 = 133 and a
                                // height of 200.
                                if (IsPortrait())
                                {
                                    newHeight = (decodeBitmap.Height * 200) / decodeBitmap.Width;
                                }else
                                {
                                    newWidth = (decodeBitmap.Width*200) / decodeBitmap.Height;
                                }

                                using SKBitmap thumbnailResized = decodeBitmap.Resize(new SKImageInfo(newWidth,newHeight), SKFilterQuality.Medium);
                                using SKImage thumbnailImageResized = SKImage.FromBitmap(thumbnailResized);
                                using SKData thumbnailNewData = thumbnailImageResized.Encode(imageFormat, 80);
                                if (File.Exists(Option.ThumbnailFileName))
                                {
                                    File.Delete(Option.ThumbnailFileName);
                                }

                                using (var outputThumbnailStream =
                                    new FileStream(Option.ThumbnailFileName, FileMode.Create, FileAccess.Write))
                                {
                                    thumbnailNewData.SaveTo(outputThumbnailStream);
                                }
                                QXLib.QXLog.AddLog("Thumbnail => " + Option.ThumbnailFileName);
                            }

                        }
                    }
                    return true;

                }catch (Exception ex) {
                    // Any decode, encode or file error is logged with the input name, and Resize
                    // falls through to return false.
                    QXLib.QXLog.AddErrLog("Resize " + Option.InputFileName + " fail => " + ex.Message);
                }
            }else
            {
                // A missing input is logged and false is returned without touching any output.
                QXLib.QXLog.AddErrLog("[" + Option.InputFileName + "] does not exist");
            }

            return false;
        }

    }
}

/*
 * Turns a base64-encoded Windows icon into an image file. For the "ico" format the decoded bytes
 * are written unchanged. Otherwise GetIconImages reads the icon directory into each entry's size,
 * bit depth and raw data. ExtractIconImage then picks the entry of the requested size with the
 * highest bit depth, or the largest entry if none matches, and writes it as PNG. Entries that
 * already start with the PNG signature are copied as they are. Others go through
 * ConvertRawBmpToBitmap, which dispatches on bit depth to a converter that copies bottom-up rows
 * into a GDI+ bitmap saved as PNG.
 */
using AppVolumes.Common.Logging;

using System.IO;
using System;
using System.Text;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AppVolumes.Direct.PowerShell
{
    internal class IconHandler
    {
        // IconImage class to store image details
        private class IconImage
        {
            /// <summary>
            /// Taken from the directory's width and height bytes, where 0 stands for 256.
            /// </summary>
            public Size IconSize { get; set; }
            public short BitCount { get; set; }
            public byte[] ImageData { get; set; }
        }

        // Function to convert a string size to a Size object
        private static Size GetIconSizeFromString(string strIconSize)
        {
            // Lower-casing lets "32X32" match; only these six square sizes are accepted, and any
            // other throws InvalidDataException, which ExtractIconImage catches before returning
            // false.
            string lowerCaseIconSize = strIconSize.ToLower();

            switch (lowerCaseIconSize)
            {
                case "16x16":
                    return new Size { Width = 16, Height = 16 };
                case "32x32":
                    return new Size { Width = 32, Height = 32 };
                case "48x48":
                    return new Size { Width = 48, Height = 48 };
                case "64x64":
                    return new Size { Width = 64, Height = 64 };
                case "128x128":
                    return new Size { Width = 128, Height = 128 };
                case "256x256":
                    return new Size { Width = 256, Height = 256 };
                default:
                    throw new InvalidDataException();
            }
        }

        /// <summary>
        /// Reads a 6-byte header and then 16-byte directory entries. leaveOpen is true, so the
        /// caller's using block still owns and disposes the stream.
        /// </summary>
        private static List<IconImage> GetIconImages(System.IO.Stream iconStream)
        {
            var iconImages = new List<IconImage>();
            using (var br = new BinaryReader(iconStream, Encoding.Default, true))
            {
                _ = br.ReadInt16(); // Reserved
                _ = br.ReadInt16(); // Type (1 for icon)
                // A count of zero or less yields an empty list, which ExtractIconImage treats as
                // failure.
                short images = br.ReadInt16();
                for (int i = 0; i < images; i++)
                {

                    var width = br.ReadByte();
                    var height = br.ReadByte();
                    _ = br.ReadByte(); // Color count
                    _ = br.ReadByte(); // Reserved
                    _ = br.ReadInt16(); // Color planes
                    var bitCount = br.ReadInt16(); // Number of bits per pixel
                    var imageSize = br.ReadInt32();
                    var imageOffset = br.ReadInt32();

                    // Image data lives elsewhere in the stream, so the position is saved and
                    // restored, letting the next loop pass read the following directory entry.
                    var existingPos = br.BaseStream.Position;
                    br.BaseStream.Seek(imageOffset, SeekOrigin.Begin);
                    // ReadBytes returns fewer bytes than imageSize if the stream ends early; no
                    // error is raised here.
                    var imageData = br.ReadBytes(imageSize);

                    br.BaseStream.Seek(existingPos, SeekOrigin.Begin);

                    // An entry with width and height bytes of 0 becomes 256x256.
                    iconImages.Add(new IconImage { 
                        IconSize = new Size(width == 0 ? 256 : width, height == 0 ? 256 : height),
                        BitCount = bitCount,                                          
                        ImageData = imageData 
                    });
                }
            }
            return iconImages;
        }

        /// <summary>
        /// Reads the bitmap header fields: width at byte 4, height at byte 8 and bit count at byte
        /// 14. The stored height covers the color rows plus the mask rows, so a 32x32 entry stores
        /// 64 and only the first 32 rows, the color image, are converted.
        /// </summary>
        private static Bitmap ConvertRawBmpToBitmap(byte[] bmpBytes)
        {
            int width = BitConverter.ToInt32(bmpBytes, 4);
            int height = BitConverter.ToInt32(bmpBytes, 8) / 2; // Divide by 2 as height includes both the icon and mask
            short bpp = BitConverter.ToInt16(bmpBytes, 14);

            Bitmap bmp;
            // Paletted depths of 1, 4 and 8 share one path; 24 and 32 have their own; any other
            // depth throws, and the caller catches it and returns false.
            switch (bpp)
            {
                case 1:
                case 4:
                case 8:
                    bmp = ConvertPalettedBmpToBitmap(bmpBytes, width, height, bpp);
                    break;
                case 24:
                    bmp = Convert24BitBmpToBitmap(bmpBytes, width, height);
                    break;
                case 32:
                    bmp = Convert32BitBmpToBitmap(bmpBytes, width, height);
                    break;
                default:
                    throw new Exception("Unsupported BMP format in ICO.");
            }

            return bmp;
        }

        private static Bitmap ConvertPalettedBmpToBitmap(byte[] bmpBytes, int width, int height, int bpp)
        {
            // The fractions give bytes per row: width 32 at 4 bpp is 16 bytes, and width 16 at 1
            // bpp is 2 bytes, padded by the stride to 4.
            double bytesPerPixel = bpp == 8 ? 1.0 : bpp == 4 ? 0.5 : 0.125;
            // At 8 bpp the palette has 256 entries of 4 bytes, 1024 bytes in all, so pixel data
            // starts at 40 + 1024 = 1064.
            int paletteSize = (1 << bpp) * 4; // Each palette entry is 4 bytes (BGRA)
            int offset = 40; // Skip the DIB header

            int imageDataStart = offset + paletteSize;
            int rowSize = (int)Math.Ceiling(width * bytesPerPixel);
            int stride = ((rowSize + 3) / 4) * 4; // Each row must be a multiple of 4 bytes

            // Use PixelFormat.Format8bppIndexed for the bitmap with a palette
            PixelFormat pixelFormat = PixelFormat.Format8bppIndexed;
            if (bpp == 1) pixelFormat = PixelFormat.Format1bppIndexed;
            else if (bpp == 4) pixelFormat = PixelFormat.Format4bppIndexed;

            Bitmap bmp = new Bitmap(width, height, pixelFormat);
            // Palette returns a copy, so the filled entries take effect only when assigned back
            // below.
            ColorPalette palette = bmp.Palette;

            // Set the palette
            for (int i = 0; i < (1 << bpp); i++)
            {
                int paletteOffset = offset + i * 4;
                byte b = bmpBytes[paletteOffset];
                byte g = bmpBytes[paletteOffset + 1];
                byte r = bmpBytes[paletteOffset + 2];
                // The palette's fourth byte is ignored and every color is made fully opaque.
                palette.Entries[i] = Color.FromArgb(255, r, g, b);
            }
            bmp.Palette = palette;

            // Copy the image data row by row, handling the stride
            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, pixelFormat);
            IntPtr ptr = bmpData.Scan0;
            int bmpStride = bmpData.Stride;

            for (int y = 0; y < height; y++)
            {
                // Bitmap rows are stored bottom-up, so destination row y reads source row
                // height-1-y; with height 32, row 0 comes from the last stored row.
                int sourceOffset = imageDataStart + (height - 1 - y) * stride;
                IntPtr destPtr = ptr + (y * bmpStride);
                // Only rowSize bytes are copied per row, so neither the source's padding nor the
                // destination's possibly wider LockBits stride matters.
                Marshal.Copy(bmpBytes, sourceOffset, destPtr, rowSize);
            }

            bmp.UnlockBits(bmpData);

            return bmp;
        }

        private static Bitmap Convert24BitBmpToBitmap(byte[] bmpBytes, int width, int height)
        {
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            int dataOffset = 40; // Skip the 40-byte header for BMP
            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            // Source rows are taken as exactly width*3 bytes apart, in blue-green-red order.
            int rowSize = width * 3; // 3 bytes per pixel (BGR)
            IntPtr ptr = bmpData.Scan0;

            for (int y = 0; y < height; y++)
            {
                int sourceOffset = dataOffset + ((height - 1 - y) * rowSize);
                IntPtr destPtr = ptr + (y * bmpData.Stride);
                Marshal.Copy(bmpBytes, sourceOffset, destPtr, rowSize);
            }

            bmp.UnlockBits(bmpData);
            return bmp;
        }

        private static Bitmap Convert32BitBmpToBitmap(byte[] bmpBytes, int width, int height)
        {
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            int dataOffset = 40; // Skip the 40-byte header for BMP
            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // Stored blue-green-red-alpha bytes match Format32bppArgb's memory layout, so the
            // per-pixel alpha is kept as it is.
            int rowSize = width * 4; // 4 bytes per pixel (BGRA)
            IntPtr ptr = bmpData.Scan0;

            for (int y = 0; y < height; y++)
            {
                int sourceOffset = dataOffset + ((height - 1 - y) * rowSize);
                IntPtr destPtr = ptr + (y * bmpData.Stride);
                Marshal.Copy(bmpBytes, sourceOffset, destPtr, rowSize);
            }

            bmp.UnlockBits(bmpData);
            return bmp;
        }


        /// <summary>
        /// Returns true only after a file is written. It returns false for an icon with no entries
        /// or when anything throws, including a bad base64 string, an unsupported size or a bit
        /// depth. strIconSize is used only when the format is not "ico", and the format is compared
        /// case-insensitively.
        /// </summary>
        public static bool ExtractIconImage(string strIconBase64, string strIconPath, string strIconSize, string strIconFormat)
        {
            try
            {
                // Decode base64 string to get icon data in bytes            
                byte[] iconData = Convert.FromBase64String(strIconBase64);
                if (strIconFormat.ToLowerInvariant() == "ico")
                {
                    Logger.Log(strIconPath + " - ICO image extracted successfully!");
                    File.WriteAllBytes(strIconPath, iconData);
                    return true;
                }
                else
                {
                    // The size is resolved before parsing, so an unsupported size fails without
                    // reading the icon.
                    Size pngSize = GetIconSizeFromString(strIconSize);

                    using (var iconStream = new MemoryStream(iconData))
                    {
                        var iconImages = GetIconImages(iconStream);
                        if (iconImages.Count == 0)
                        {
                            return false;
                        }


                        // Sorting ascending by width, height and then bit count and reversing puts
                        // the largest entries first and, within a size, the deepest first. For
                        // 32x32@8, 32x32@32 and 16x16@32, a 32x32 request picks the 32-bit entry.
                        iconImages.Sort((a, b) =>
                        {
                            int widthComparison = a.IconSize.Width.CompareTo(b.IconSize.Width);
                            if (widthComparison != 0) return widthComparison;

                            int heightComparison = a.IconSize.Height.CompareTo(b.IconSize.Height);
                            if (heightComparison != 0) return heightComparison;

                            return a.BitCount.CompareTo(b.BitCount);
                        });

                        iconImages.Reverse();
                        byte[] bytesIcon = null;
                        foreach (IconImage iconimg in iconImages)
                        {
                            if (iconimg.IconSize.Width == pngSize.Width)
                            {
                                if (iconimg.IconSize.Height == pngSize.Height)
                                {
                                    bytesIcon = iconimg.ImageData;
                                    break;
                                }
                            }
                            
                        }

                        // After the reverse, index 0 is the largest entry with the highest bit
                        // count.
                        if (bytesIcon == null)
                        {
                            Logger.Log(string.Format("No {0} PNG image found in the {1} file. So using Image Size: {2}x{3}",
                                                strIconSize, new PathHashedSecureString(strIconPath), iconImages[0].IconSize.Width, iconImages[0].IconSize.Height));
                            // Use the default one
                            bytesIcon = iconImages[0].ImageData;
                        }

                        // Now use icon in bytes
                        if (bytesIcon[0] == 0x89 && bytesIcon[1] == 0x50 && bytesIcon[2] == 0x4E && bytesIcon[3] == 0x47)
                        {
                            File.WriteAllBytes(strIconPath, bytesIcon);
                            Logger.Log(string.Format("{0} - PNG image extracted successfully!", new PathHashedSecureString(strIconPath)));
                            return true;
                        }
                        else
                        {
                            using (Bitmap bmp = ConvertRawBmpToBitmap(bytesIcon))
                            {
                                bmp.Save(strIconPath, ImageFormat.Png);
                                Logger.Log(string.Format("{0} - PNG image extracted successfully!", new PathHashedSecureString(strIconPath)));
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The plain message goes to the console, while the log receives it inside
                // ExceptionHashedSecureString.
                Logger.LogConsole(e.Message, false);
                Logger.Log("Exception: " + new ExceptionHashedSecureString(e.Message));
            }

            return false;
        }
    }
}

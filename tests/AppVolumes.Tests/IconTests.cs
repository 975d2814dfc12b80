/*
 * Builds icon files in memory and checks how the package tools turn them into image files. Png and
 * Bmp32 each make one image carrying the Marker pixel. Ico packs one image per requested size into
 * a base64 .ico, and PngIco and BmpIco are the two icons fed to the extractshortcuts command, to
 * IconHandler.ExtractIconImage and to PowerShellHostTests. ReadPng confirms that an output is a
 * PNG before its size and pixels are compared.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using AppVolumes.Direct.PowerShell;
using Xunit;

namespace AppVolumes.Tests
{
    public class IconTests
    {
        /// <summary>
        /// Fully opaque, so the colour survives a PNG round trip and compares equal through ToArgb.
        /// A new Bitmap starts with every pixel at zero, so only the marked pixel matches it.
        /// </summary>
        static readonly Color Marker = Color.FromArgb(255, 200, 10, 20);

        /// <summary>A PNG of size x size with the marker colour at its top-left pixel.</summary>
        static byte[] Png(int size)
        {
            using (var bmp = new Bitmap(size, size))
            using (var stream = new MemoryStream())
            {
                bmp.SetPixel(0, 0, Marker);
                bmp.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A 32-bit BITMAPINFOHEADER image as an .ico holds it (height doubled for the mask, rows
        /// bottom-up), with the marker colour at its top-left pixel.
        /// </summary>
        static byte[] Bmp32(int size)
        {
            // The buffer holds 40 header bytes, then 4 bytes per pixel, then size * 4 mask bytes,
            // one 4-byte row per image row; for size 16 that is 40 + 1024 + 64 = 1128 bytes.
            // Header fields not written stay zero.
            byte[] data = new byte[40 + size * size * 4 + size * 4];
            BitConverter.GetBytes(40).CopyTo(data, 0);
            BitConverter.GetBytes(size).CopyTo(data, 4);
            BitConverter.GetBytes(size * 2).CopyTo(data, 8);
            BitConverter.GetBytes((short)1).CopyTo(data, 12);
            BitConverter.GetBytes((short)32).CopyTo(data, 14);
            // Rows run bottom-up, so the image's top row is the last pixel row in the buffer; for
            // size 16 it starts at 40 + 15 * 16 * 4 = 1000.
            int topLeft = 40 + (size - 1) * size * 4;
            // Pixels are stored blue, green, red, alpha.
            new byte[] { Marker.B, Marker.G, Marker.R, Marker.A }.CopyTo(data, topLeft);
            return data;
        }

        /// <summary>
        /// Writes a 6-byte header (reserved, type 1, image count) and one 16-byte entry per size,
        /// then the images in the order of sizes. Each size is written into a single byte for both
        /// width and height.
        /// </summary>
        public static string Ico(Func<int, byte[]> image, params int[] sizes)
        {
            byte[][] images = sizes.Select(image).ToArray();
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((short)0);
                writer.Write((short)1);
                writer.Write((short)sizes.Length);
                // The first image starts right after the directory; with two sizes that is 6 + 16
                // * 2 = 38. Each later offset adds the previous image's length.
                int offset = 6 + 16 * sizes.Length;
                for (int i = 0; i < sizes.Length; i++)
                {
                    writer.Write((byte)sizes[i]);
                    writer.Write((byte)sizes[i]);
                    writer.Write((short)0);
                    writer.Write((short)1);
                    writer.Write((short)32);
                    writer.Write(images[i].Length);
                    writer.Write(offset);
                    offset += images[i].Length;
                }
                foreach (byte[] bytes in images)
                {
                    writer.Write(bytes);
                }
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static string PngIco => Ico(Png, 16, 32);
        public static string BmpIco => Ico(Bmp32, 16, 32);

        /// <summary>Checks the PNG signature and returns the image, to read its size.</summary>
        public static Bitmap ReadPng(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, bytes.Take(4));
            return new Bitmap(new MemoryStream(bytes));
        }

        /// <summary>
        /// Runs extractshortcuts on a package with a PNG-icon shortcut, a BMP-icon shortcut and a
        /// third entry given only a launch id, msixappid and name. Each icon is written to the work
        /// folder as the launch id without braces plus .png. With no size given, both come out
        /// 32x32, the BMP one converted.
        /// </summary>
        [Fact]
        public void ExtractShortcutsListsTheShortcutsAndWritesTheirIcons()
        {
            using (var agent = new Agent())
            {
                string editor = agent.Package("Editor", "vol-1", "app-1", null,
                    Agent.Shortcut("{L1}", "/opt/editor/run", "Editor", PngIco),
                    Agent.Shortcut("{L2}", "/opt/editor/help", "Help", BmpIco),
                    new System.Collections.Generic.Dictionary<string, object> { { "launch_id", "{L3}" }, { "msixappid", "App" }, { "name", "Store" } });
                string output = agent.Run("extractshortcuts", "-path", editor);

                string png1 = Path.Combine(agent.WorkDir, "L1.png"), png2 = Path.Combine(agent.WorkDir, "L2.png");
                Assert.Matches(@"Shortcut Name +: Editor\s+Launch ID +: \{L1\}\s+Shortcut Path +: /opt/editor/run\s+Icon File +: " + png1.Replace(".", @"\."), output);
                Assert.Matches(@"Shortcut Name +: Help\s+Launch ID +: \{L2\}\s+Shortcut Path +: /opt/editor/help\s+Icon File +: " + png2.Replace(".", @"\."), output);
                // The third entry shows an empty path and icon file, so its line ends right after
                // the icon label.
                Assert.Matches(@"Shortcut Name +: Store\s+Launch ID +: \{L3\}\s+Shortcut Path +: \s+Icon File +: \r?\n", output);
                foreach (string png in new[] { png1, png2 })
                {
                    using (Bitmap bmp = ReadPng(png))
                    {
                        Assert.Equal(new Size(32, 32), bmp.Size);
                    }
                }

                // A second run with -outputfolder and -iconsize 16x16 writes into the new folder
                // and takes the 16x16 image.
                string icons = Path.Combine(agent.WorkDir, "icons");
                Directory.CreateDirectory(icons);
                agent.Run("extractshortcuts", "-path", editor, "-outputfolder", icons, "-iconsize", "16x16");
                using (Bitmap bmp = ReadPng(Path.Combine(icons, "L2.png")))
                {
                    Assert.Equal(new Size(16, 16), bmp.Size);
                }
            }
        }

        /// <summary>
        /// Calls ExtractIconImage directly and reuses one output path, so each step overwrites the
        /// last. The size argument accepts an upper-case X, as 16X16 shows.
        /// </summary>
        [Fact]
        public void IconHandlerPicksTheSizeFallsBackToTheLargestAndConvertsBmp()
        {
            using (var agent = new Agent())
            {
                string path = Path.Combine(agent.WorkDir, "icon.png");

                // An exact size match is written as it is stored.
                Assert.True(IconHandler.ExtractIconImage(PngIco, path, "16X16", "png"));
                // Byte equality with a freshly made Png(16) shows the stored image is copied, not
                // re-encoded.
                Assert.Equal(Png(16), File.ReadAllBytes(path));

                // A size the icon lacks falls back to its largest image.
                Assert.True(IconHandler.ExtractIconImage(PngIco, path, "48x48", "png"));
                Assert.Equal(Png(32), File.ReadAllBytes(path));

                // A BMP image becomes a PNG of its size, rows read bottom-up.
                Assert.True(IconHandler.ExtractIconImage(BmpIco, path, "16x16", "png"));
                using (Bitmap bmp = ReadPng(path))
                {
                    Assert.Equal(new Size(16, 16), bmp.Size);
                    Assert.Equal(Marker.ToArgb(), bmp.GetPixel(0, 0).ToArgb());
                    // Column 0, row 15 is the bottom-left pixel. It stays unmarked only if the
                    // buffer's last row became the top row.
                    Assert.NotEqual(Marker.ToArgb(), bmp.GetPixel(0, 15).ToArgb());
                }

                // ico keeps the decoded bytes unchanged, whatever the size.
                string ico = Path.Combine(agent.WorkDir, "icon.ico");
                Assert.True(IconHandler.ExtractIconImage(BmpIco, ico, "20x20", "ico"));
                // With ico the whole icon is written back, both images included, even for a size
                // it does not hold.
                Assert.Equal(Convert.FromBase64String(BmpIco), File.ReadAllBytes(ico));

                // A size outside the known ones is refused for png.
                string bad = Path.Combine(agent.WorkDir, "bad.png");
                Assert.False(IconHandler.ExtractIconImage(PngIco, bad, "20x20", "png"));
                Assert.False(File.Exists(bad));
            }
        }
    }
}

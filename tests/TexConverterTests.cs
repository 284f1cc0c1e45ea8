/*
 * Builds small .tex inputs byte by byte, runs TexConverter.ToTGA or ToDDS on them with console
 * output captured, and checks the written files at fixed byte offsets. Each test gets its own
 * temporary root folder from the constructor, and Dispose deletes it together with everything the
 * converters wrote there. WriteTex lays out the header, the format block and the levels. Capture
 * swaps Console.Out so the progress and skip messages can be asserted. At reads 32-bit header
 * fields from DDS output.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace NexTexC.Tests
{
    /// <summary>
    /// Writes small .tex files into a temporary folder, converts them through TexConverter as
    /// Program does, and reads back the bytes written.
    /// </summary>
    public class TexConverterTests : IDisposable
    {
        // Offsets of the 0x67 marker in the format block.
        const int R5G6B5 = 0, X8R8G8B8 = 15, A8R8G8B8 = 20, DXT1 = 30, DXT3 = 40;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test has its own root.
        /// </summary>
        string root;

        public TexConverterTests()
        {
            // A GUID in "N" form (32 hex digits, no dashes) keeps concurrent or leftover runs from
            // sharing a folder.
            this.root = Path.Combine(Path.GetTempPath(), "nextexc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.root);
        }

        public void Dispose()
        {
            Directory.Delete(this.root, true);
        }

        /// <summary>
        /// BinaryWriter writes little-endian, so the layout is: the 8-byte ASCII tag, the three
        /// bytes 0D 0A 1A, width and height as UInt16, an 88-byte format block, then for each level
        /// its row byte count, its row count and its raw data.
        /// </summary>
        static void WriteTex(string path, int marker, int width, int height, params (int RowBytes, byte[] Data)[] levels)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("TEX1999C"));
                writer.Write(new byte[] { 0x0D, 0x0A, 0x1A });
                writer.Write((UInt16)width);
                writer.Write((UInt16)height);
                byte[] format = new byte[88];
                // Only the marker and the level count are set, and the rest of the block stays
                // zero, so the format follows from where 0x67 sits. For DXT1, 0x67 goes to offset
                // 30 and the count to 34.
                format[marker] = 0x67;
                format[marker + 4] = (byte)levels.Length;
                writer.Write(format);
                foreach ((int RowBytes, byte[] Data) level in levels)
                {
                    writer.Write((UInt16)level.RowBytes);
                    // The row count is derived: 32 bytes at 16 bytes per row gives 2 rows. A
                    // remainder is still written but is not counted.
                    writer.Write((UInt16)(level.Data.Length / level.RowBytes));
                    writer.Write(level.Data);
                }
            }
        }

        string Capture(Action action)
        {
            TextWriter original = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Console.Out is restored in finally, so a conversion that throws does not leave
                // later output going into this StringWriter.
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        static uint At(byte[] data, int offset)
        {
            // BitConverter uses the machine's byte order, while DDS fields are little-endian, so
            // these reads match only on little-endian hosts.
            return BitConverter.ToUInt32(data, offset);
        }

        // Endpoints are little-endian 5-6-5: 0xF800 is pure red, 0x001F pure blue. The index byte
        // 0xE4 gives the row's pixels the indices 0, 1, 2 and 3, left to right.
        [Theory]
        // 3 x 2 visible, stored 4 x 2: the padding column is cropped.
        [InlineData(A8R8G8B8, 3, 2, 16, new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31 },
            32, new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27 })]
        [InlineData(X8R8G8B8, 1, 1, 4, new byte[] { 1, 2, 3, 9 }, 24, new byte[] { 1, 2, 3 })]
        // 0x841F: red 16, green 32, blue 31, scaled to 131, 129, 255.
        [InlineData(R5G6B5, 1, 1, 2, new byte[] { 0x1F, 0x84 }, 24, new byte[] { 255, 129, 131 })]
        // Red above blue: four colours, the two blends at thirds.
        [InlineData(DXT1, 4, 1, 8, new byte[] { 0x00, 0xF8, 0x1F, 0x00, 0xE4, 0xE4, 0xE4, 0xE4 },
            32, new byte[] { 0, 0, 255, 255, 255, 0, 0, 255, 85, 0, 170, 255, 170, 0, 85, 255 })]
        // Blue not above red: three colours, the half blend, then transparent black.
        [InlineData(DXT1, 4, 1, 8, new byte[] { 0x1F, 0x00, 0x00, 0xF8, 0xE4, 0xE4, 0xE4, 0xE4 },
            32, new byte[] { 255, 0, 0, 255, 0, 0, 255, 255, 127, 0, 127, 254, 0, 0, 0, 0 })]
        // Alpha nibbles 15, 8, 0, 1 (low nibble first); the colours stay four-colour although blue
        // is not above red.
        [InlineData(DXT3, 4, 1, 16, new byte[] { 0x8F, 0x10, 0, 0, 0, 0, 0, 0, 0x1F, 0x00, 0x00, 0xF8, 0xE4, 0xE4, 0xE4, 0xE4 },
            32, new byte[] { 255, 0, 0, 255, 0, 0, 255, 136, 170, 0, 85, 0, 85, 0, 170, 17 })]
        public void Job2_ToTGA_WritesVisiblePixelsPerFormat(int marker, int width, int height, int rowBytes, byte[] level, int bits, byte[] pixels)
        {
            string texPath = Path.Combine(this.root, "t.tex");
            WriteTex(texPath, marker, width, height, (rowBytes, level));
            string output = Path.Combine(this.root, "textures");

            // A single successful file logs exactly one dot and nothing else.
            Assert.Equal(".", this.Capture(() => TexConverter.ToTGA(texPath, output)));

            // A single input file is written straight into the output folder under the same name
            // with a .tga extension.
            byte[] tga = File.ReadAllBytes(Path.Combine(output, "t.tga"));
            // TGA image type 2 is uncompressed true-colour, and width and height are UInt16 values
            // at offsets 12 and 14.
            Assert.Equal(2, tga[2]);
            Assert.Equal(width, BitConverter.ToUInt16(tga, 12));
            Assert.Equal(height, BitConverter.ToUInt16(tga, 14));
            Assert.Equal(bits, tga[16]);
            // Descriptor 0x20 sets the top-left origin bit, so rows keep the .tex order. Pixels
            // follow the 18-byte header in B, G, R (then A) order.
            Assert.Equal(0x20, tga[17]);
            Assert.Equal(pixels, tga[18..]);
        }

        [Fact]
        public void Job3_ToTGA_MirrorsFolderAndSkipsBadFiles()
        {
            string input = Path.Combine(this.root, "in");
            Directory.CreateDirectory(Path.Combine(input, "sub"));
            WriteTex(Path.Combine(input, "a.tex"), X8R8G8B8, 1, 1, (4, new byte[] { 1, 2, 3, 0 }));
            WriteTex(Path.Combine(input, "sub", "b.tex"), X8R8G8B8, 1, 1, (4, new byte[] { 4, 5, 6, 0 }));
            // bad.tex carries a different tag, so reading it fails, while notes.txt is reported as
            // not a texture.
            File.WriteAllText(Path.Combine(input, "bad.tex"), "TEX2000C and more");
            File.WriteAllText(Path.Combine(input, "notes.txt"), "hello");
            string output = Path.Combine(this.root, "textures");

            // The trailing separator must not lose the folder's own name.
            string log = this.Capture(() =>
            {
                // The output is expected under textures/in, so the input folder's own name becomes
                // the first level below the output folder.
                TexConverter.ToTGA(input + Path.DirectorySeparatorChar, output);
                // A nonexistent path is logged and skipped; an exception here would escape Capture
                // and fail the test.
                TexConverter.ToTGA(Path.Combine(this.root, "missing.tex"), output);
            });

            // X8R8G8B8 drops its fourth byte, so each pixel after the header is three bytes: B, G,
            // R.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(output, "in", "a.tga"))[18..]);
            Assert.Equal(new byte[] { 4, 5, 6 }, File.ReadAllBytes(Path.Combine(output, "in", "sub", "b.tga"))[18..]);
            // Two files in the whole tree: the bad texture and the text file leave nothing behind.
            Assert.Equal(2, Directory.GetFiles(output, "*", SearchOption.AllDirectories).Length);
            int badLine = log.IndexOf("error reading texture, skipping " + Path.Combine(input, "bad.tex"));
            int notesLine = log.IndexOf("not a texture, skipping " + Path.Combine(input, "notes.txt"));
            int subLine = log.IndexOf("---> reading directory " + Path.Combine(input, "sub"));
            // Both top-level skip messages come before the line entering "sub", so a folder's
            // files are handled before its subfolders. The log is passed as the failure message.
            Assert.True(badLine >= 0 && notesLine >= 0 && subLine > badLine && subLine > notesLine, log);
            Assert.Contains("file not found, skipping " + Path.Combine(this.root, "missing.tex"), log);
        }

        [Fact]
        public void Job4_ToDDS_WritesHeaderAndEveryLevel()
        {
            string input = Path.Combine(this.root, "in");
            Directory.CreateDirectory(input);
            byte[] top = new byte[32];
            for (int i = 0; i < top.Length; i++)
                top[i] = (byte)i;
            byte[] mip = new byte[] { 40, 41, 42, 43, 44, 45, 46, 47 };
            // Red 0xF800 above blue 0x001F, with every pixel row indexed 0, 1, 2, 3.
            byte[] block = new byte[] { 0x00, 0xF8, 0x1F, 0x00, 0xE4, 0xE4, 0xE4, 0xE4 };
            // 3 x 2 visible is stored 4 x 2, then a 2 x 1 level.
            WriteTex(Path.Combine(input, "argb.tex"), A8R8G8B8, 3, 2, (16, top), (8, mip));
            // 4 x 4 pixels form one DXT1 block, so one row of 8 bytes makes up the only level.
            WriteTex(Path.Combine(input, "dxt.tex"), DXT1, 4, 4, (8, block));
            string output = Path.Combine(this.root, "dds");

            string log = this.Capture(() => TexConverter.ToDDS(input, output));
            Assert.Contains("converted " + Path.Combine(input, "argb.tex"), log);
            Assert.Contains("converted " + Path.Combine(input, "dxt.tex"), log);

            byte[] argb = File.ReadAllBytes(Path.Combine(output, "in", "argb.dds"));
            Assert.Equal("DDS ", Encoding.ASCII.GetString(argb, 0, 4));
            // 124 is the header size after the 4-byte magic. Flags 0x21007 are caps, height, width
            // and pixel format (0x1007) plus the mipmap count flag 0x20000.
            Assert.Equal(124u, At(argb, 4));
            Assert.Equal(0x21007u, At(argb, 8));
            Assert.Equal(2u, At(argb, 12));
            // Width is the stored 4, not the visible 3: unlike TGA, DDS keeps the padding column.
            Assert.Equal(4u, At(argb, 16));
            Assert.Equal(2u, At(argb, 28));
            Assert.Equal(32u, At(argb, 76));
            // Pixel format flags 0x41 mean RGB with alpha, at 32 bits per pixel, followed by the
            // R, G, B and A masks.
            Assert.Equal(0x41u, At(argb, 80));
            Assert.Equal(32u, At(argb, 88));
            Assert.Equal(new uint[] { 0xff0000, 0xff00, 0xff, 0xff000000 }, new uint[] { At(argb, 92), At(argb, 96), At(argb, 100), At(argb, 104) });
            // Caps combine texture 0x1000 with mipmap 0x400000, because there are two levels.
            Assert.Equal(0x401000u, At(argb, 108));
            byte[] levels = new byte[40];
            top.CopyTo(levels, 0);
            mip.CopyTo(levels, 32);
            // The levels follow the 128-byte header back to back, uncropped: 32 + 8 = 40 bytes.
            Assert.Equal(levels, argb[128..]);

            byte[] dxt = File.ReadAllBytes(Path.Combine(output, "in", "dxt.dds"));
            // With one level there is no mipmap count flag, the count is 0, and caps are plain
            // texture.
            Assert.Equal(0x1007u, At(dxt, 8));
            Assert.Equal(4u, At(dxt, 12));
            Assert.Equal(4u, At(dxt, 16));
            Assert.Equal(0u, At(dxt, 28));
            // Flag 4 marks a FourCC code, here "DXT1", and the block is copied unchanged.
            Assert.Equal(4u, At(dxt, 80));
            Assert.Equal("DXT1", Encoding.ASCII.GetString(dxt, 84, 4));
            Assert.Equal(0x1000u, At(dxt, 108));
            Assert.Equal(block, dxt[128..]);
        }
    }
}

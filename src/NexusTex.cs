/*
 * Parses a .tex file into its dimensions, pixel format, mip level count and the raw bytes of each
 * level. FromFile opens the file and runs ReadHeader, which checks the magic string, reads the
 * sizes and scans a fixed-length format field for the level count and format. ReadHeader then
 * hands the same reader to ReadImages, which reads the levels that follow. Any read error
 * propagates to the caller as an exception.
 */
using System;
using System.IO;

namespace NexTexC
{
    public class NexusTex
    {
        private const string TEX_MAGIC_STRING = "TEX1999C";
        private const int FORMAT_FIELD_LENGTH = 0x58; // 88
        private const byte MAGIC1 = 0x0D;
        private const byte MAGIC2 = 0x0A;
        private const byte MAGIC3 = 0x1A;

        private string fileName;

        /// <summary>
        /// The padded sizes are powers of two no smaller than the embedded sizes, which hold the
        /// size stored in the file.
        /// </summary>
        public int width;
        public int height;
        public int embeddedWidth;
        public int embeddedHeight;
        public SurfaceFormat format;
        public byte[][] images;
        /// <summary>
        /// Stays zero when the format field has no marker byte, which leaves images empty.
        /// </summary>
        public int mipMapCount;

        private NexusTex() { }

        public static NexusTex FromFile(string fileName)
        {
            NexusTex nexTex = new NexusTex() { fileName = fileName };
            nexTex.ReadHeader();
            return nexTex;
        }

        void ReadHeader()
        {
            using (BinaryReader br = new BinaryReader(File.Open(this.fileName, FileMode.Open, FileAccess.Read)))
            {
                // read TEX1999C and Magic 1/2/3
                string tex = new string(br.ReadChars(8));
                if (!tex.Equals(TEX_MAGIC_STRING))
                    throw new InvalidOperationException("Not a texture file: " + this.fileName);

                // The three bytes after the magic string are skipped without checking.
                br.ReadBytes(3);

                // texture width and height (no magic variables)
                this.embeddedWidth = br.ReadUInt16();
                this.embeddedHeight = br.ReadUInt16();
                // Example: a stored size of 300×200 becomes 512×256.
                this.width = GetNextPowerOfTwo(this.embeddedWidth);
                this.height = GetNextPowerOfTwo(this.embeddedHeight);

                // read format
                byte[] data = br.ReadBytes(FORMAT_FIELD_LENGTH);

                // find mip map count
                int d = 0, j = -1;
                // Tracks the latest position of byte 0x67 and takes the byte four positions after
                // it as the level count; the marker's position also selects the format below.
                foreach (byte b in data)
                {
                    if (b == 0x67)
                        j = d;

                    if (j >= 0 && d - j == 4)
                    {
                        this.mipMapCount = b;
                        break;
                    }

                    d++;
                }

                // fix level start index (+15)
                j += 15;

                // find tex format
                switch ((TexType)j)
                {
                    // Example: a marker at offset 20 gives 35, ARGB_8888, stored as
                    // SurfaceFormat.Color. With no marker, j stays -1 and becomes 14, which
                    // matches no case, so format keeps its zero value Bgr565.
                    case TexType.RGB_565:
                        this.format = SurfaceFormat.Bgr565;
                        break;
                    case TexType.XRGB_8888:
                        this.format = SurfaceFormat.Bgr32;
                        break;
                    case TexType.ARGB_8888:
                        this.format = SurfaceFormat.Color;
                        break;
                    case TexType.DXT1:
                        this.format = SurfaceFormat.Dxt1;
                        break;
                    case TexType.DXT3:
                        this.format = SurfaceFormat.Dxt3;
                        break;
                }

                // read level pixel data / images
                this.ReadImages(br);
            }
        }

        /// <summary>
        /// Each level starts with two 16-bit sizes followed by width times height bytes;
        /// BinaryReader.ReadBytes returns a shorter array if the file ends early, and a missing
        /// size throws.
        /// </summary>
        void ReadImages(BinaryReader br)
        {
            this.images = new byte[this.mipMapCount][];

            for (int i = 0; i < this.mipMapCount; i++)
            {
                UInt16 mipWidth = br.ReadUInt16();
                UInt16 mipHeight = br.ReadUInt16();

                this.images[i] = br.ReadBytes(mipWidth * mipHeight);
            }
        }

        /// <summary>
        /// Returns the smallest power of two not below val: 0 and 1 give 1, 256 stays 256, and 257
        /// gives 512.
        /// </summary>
        private static int GetNextPowerOfTwo(int val)
        {
            int i = 1;
            while (i < val)
                i <<= 1;

            return i;
        }

        /// <summary>
        /// The values are marker offsets already shifted by the +15 above.
        /// </summary>
        enum TexType
        {
            ARGB_8888 = 35,
            XRGB_8888 = 30,
            RGB_565 = 15,
            DXT3 = 55,
            DXT1 = 45,
            Unknown = 46
        }
    }
}

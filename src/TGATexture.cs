/*
 * Writes an uncompressed true-colour TGA file for one texture level. The constructor builds the
 * 18-byte header from the embedded size and picks 24 or 32 bits per pixel from the format. SetData
 * decodes the level through ImageMap, using the padded size for layout, and SaveToFile writes the
 * header followed by 3- or 4-byte pixels. SetData must run before SaveToFile.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace NexTexC
{
    public class TGATexture
    {
        const byte TGA_DAT_OFFSET = 0x00;

        enum ColorType : byte
        {
            RGB = 0x00,
            Indexed = 0x01
        }

        enum ImageType : byte
        {
            None = 0x00,
            Indexed = 0x01,
            RGB = 0x02,
            Greyscale = 0x03,
            RLE_Encoded = 0x08 // OR to any of the 4 types
        }

        enum Orientation : byte
        {
            Normal = 0x00,
            UpsideDown = 0x20
        }

        /// <summary>
        /// Packing of 1 gives the TGA header's 18 bytes in file order with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct TGAHeader
        {
            public byte Offset;
            public ColorType ColorType;
            public ImageType ImageType;
            public UInt16 PaletteStart;
            public UInt16 PaletteLen;
            public byte PalBits;
            public UInt16 XOrigin;
            public UInt16 YOrigin;
            public UInt16 Width;
            public UInt16 Height;
            public byte BitsPerPixel;
            /// <summary>
            /// The value 0x20 sets the descriptor bit that puts the first stored row at the top,
            /// which matches the row order ImageMap emits.
            /// </summary>
            public Orientation Orientation;
        }
        //short 18
        public TGATexture(UInt16 width, UInt16 height, SurfaceFormat format)
            : this(width, height, width, height, format)
        {
        }

        /// <summary>
        /// YOrigin wraps to 65535 when embeddedHeight is 0, because the subtraction is unchecked.
        /// </summary>
        public TGATexture(UInt16 width, UInt16 height, UInt16 embeddedWidth, UInt16 embeddedHeight, SurfaceFormat format)
        {
             this.height = height;
             this.width = width;

            this.header = new TGAHeader()
            {
                Offset = TGA_DAT_OFFSET,
                ColorType = ColorType.RGB,
                ImageType = ImageType.RGB,
                PaletteStart = 0,
                PaletteLen = 0,
                PalBits = 0,
                XOrigin = 0,
                YOrigin = (UInt16)(embeddedHeight - 1),
                Width = embeddedWidth,
                Height = embeddedHeight,
                BitsPerPixel = 32,
                Orientation = Orientation.UpsideDown,
            };

            // Bgr32 and Bgr565 drop to 24 bits; Color, Dxt1 and Dxt3 keep 32 bits, which makes
            // SaveToFile write alpha.
            switch (format)
            {
                case SurfaceFormat.Bgr32:
                    this.header.BitsPerPixel = 24;
                    break;
                case SurfaceFormat.Bgr565:
                    this.header.BitsPerPixel = 24;
                    break;
            }
            this.format = format;
        }

        TGAHeader header;
        ImageMap imageMap;

        ushort height;
        ushort width;
        SurfaceFormat format;

        public void SetData(byte[] data)
        {
            this.imageMap = new ImageMap(this.width, this.height, this.header.Width, this.header.Height, data, this.format);
        }

        /// <summary>
        /// The header's bit depth decides whether alpha is written; any existing file is replaced.
        /// </summary>
        public void SaveToFile(string path)
        {
            using (System.IO.BinaryWriter writer = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)))
            {
                byte[] data;
                if (this.header.BitsPerPixel == 32)
                    data = this.imageMap.GetARGB();
                else
                    data = this.imageMap.GetRGB();

                writer.Write(StructHelper.SerializeMsg(this.header));
                writer.Write(data, 0, data.Length);
            }
        }
    }
}

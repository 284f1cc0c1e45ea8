/*
 * Builds a DDS file from a pixel format, a size and a mip level count, and writes it out. The
 * constructor fills the pixel-format and caps structs, then copies them into the 124-byte surface
 * descriptor. SetData stores each level's bytes by index, and SaveToFile writes the magic number,
 * the marshalled descriptor and the levels in index order. Level bytes are written without
 * conversion, so data given to SetData must already be in the chosen format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace NexTexC
{
    public class DDSTexture
    {
        const int DDS_MAGIC_NUMBER = 0x20534444; // "DDS "

        /// <summary>
        /// Bits of the pixel format's flags field; RGB marks masked uncompressed data and FourCC
        /// marks data identified by the four-character code.
        /// </summary>
        enum DDSPixelFormat : uint
        {
            AlphaPixels = 0x00000001, // DDPF_ALPHAPIXELS
            FourCC      = 0x00000004, // DDPF_FOURCC
            RGB         = 0x00000040  // DDPF_RGB
        };

        enum DDSDescFlags : uint
        {
            Caps        = 0x00000001, // DDSD_CAPS
            Height      = 0x00000002, // DDSD_HEIGHT
            Width       = 0x00000004, // DDSD_WIDTH
            Pitch       = 0x00000008, // DDSD_PITCH
            PixelFormat = 0x00001000, // DDSD_PIXELFORMAT
            MipMapCount = 0x00020000, // DDSD_MIPMAPCOUNT
            LinearSize  = 0x00080000, // DDSD_LINEARSIZE
            Depth       = 0x00800000  // DDSD_DEPTH
        };

        enum DDSCaps : uint
        {
            Complex = 0x00000008, // DDSCAPS_COMPLEX
            Texture = 0x00001000, // DDSCAPS_TEXTURE
            MipMap  = 0x00400000  // DDSCAPS_MIPMAP
        };

        enum DDSCaps2 : uint
        {
            Cubemap          = 0x00000200, // DDSCAPS2_CUBEMAP
            CubemapPositiveX = 0x00000400, // DDSCAPS2_CUBEMAP_POSITIVEX
            CubemapNegativeX = 0x00000800, // DDSCAPS2_CUBEMAP_NEGATIVEX
            CubemapPositiveY = 0x00001000, // DDSCAPS2_CUBEMAP_POSITIVEY
            CubemapNegativeY = 0x00002000, // DDSCAPS2_CUBEMAP_NEGATIVEY
            CubemapPositiveZ = 0x00004000, // DDSCAPS2_CUBEMAP_POSITIVEZ
            CubemapNegativeZ = 0x00008000, // DDSCAPS2_CUBEMAP_NEGATIVEZ
            Volume           = 0x00200000  // DDSCAPS2_VOLUME
        };

        /// <summary>
        /// Packing of 1 makes the marshalled layout exactly eight uints, 32 bytes, which matches
        /// the dwSize the constructor writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct DDPixelFormat
        {
            public UInt32 dwSize;
            public DDSPixelFormat dwFlags;
            public UInt32 dwFourCC;
            public UInt32 dwRGBBitCount;
            public UInt32 dwRBitMask;
            public UInt32 dwGBitMask;
            public UInt32 dwBBitMask;
            public UInt32 dwRGBAlphaBitMask;
        };

        /// <summary>
        /// Marshals to 124 bytes: seven uints, eleven reserved uints, the 32-byte pixel format, the
        /// 16-byte caps block and one reserved uint. Field order is file order and must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct DDSurfaceDesc2
        {
            public UInt32 dwSize;
            public DDSDescFlags dwFlags;
            public UInt32 dwHeight;
            public UInt32 dwWidth;
            public UInt32 dwPitchOrLinearSize;
            public UInt32 dwDepth;
            public UInt32 dwMipMapCount;
            public UInt32 dwReserved_0;
            public UInt32 dwReserved_1;
            public UInt32 dwReserved_2;
            public UInt32 dwReserved_3;
            public UInt32 dwReserved_4;
            public UInt32 dwReserved_5;
            public UInt32 dwReserved_6;
            public UInt32 dwReserved_7;
            public UInt32 dwReserved_8;
            public UInt32 dwReserved_9;
            public UInt32 dwReserved_10;
            public DDPixelFormat ddpfPixelFormat;
            public DDCaps2 ddsCaps;
            public UInt32 dwReserved2;
        };

        /// <summary>
        /// Four uints, 16 bytes, nested inside the surface descriptor.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct DDCaps2
        {
            public DDSCaps dwCaps1;
            public DDSCaps2 dwCaps2;
            public UInt32 Reserved1;
            public UInt32 Reserved2;
        };

        /// <summary>
        /// These are structs, so the descriptor holds its own copies; changes made to these fields
        /// after the constructor do not reach the file.
        /// </summary>
        DDPixelFormat ddPixelFormat;
        DDCaps2 ddCaps2;
        DDSurfaceDesc2 ddSurfaceDesc2;

        /// <summary>
        /// One byte array per mip level, written after the header in index order.
        /// </summary>
        byte[][] levels;

        /// <summary>
        /// `levels` sets both the descriptor's mipmap count and the size of the level array. With
        /// more than one level, the MipMap cap and the MipMapCount flag are added; for example, 10
        /// levels give flags 0x21007 and dwMipMapCount 10.
        /// </summary>
        public DDSTexture(int width, int height, int levels, SurfaceFormat format)
        {
            ddPixelFormat = new DDPixelFormat();
            ddPixelFormat.dwSize = 32;

            uint code;

            // The masks describe a little-endian pixel word of 32 or 16 bits; Bgr32 and Color
            // share colour masks and differ only in the alpha flag and alpha mask.
            switch (format)
            {
                case SurfaceFormat.Bgr32:
                    ddPixelFormat.dwFlags = DDSPixelFormat.RGB;
                    ddPixelFormat.dwFourCC = 0;
                    ddPixelFormat.dwRGBBitCount = 32;
                    ddPixelFormat.dwRBitMask = 0x00ff0000;
                    ddPixelFormat.dwGBitMask = 0x0000ff00;
                    ddPixelFormat.dwBBitMask = 0x000000ff;
                    ddPixelFormat.dwRGBAlphaBitMask = 0; 
                    break;
                case SurfaceFormat.Color:
                    ddPixelFormat.dwFlags = DDSPixelFormat.RGB | DDSPixelFormat.AlphaPixels;
                    ddPixelFormat.dwFourCC = 0;
                    ddPixelFormat.dwRGBBitCount = 32;
                    ddPixelFormat.dwRBitMask = 0x00ff0000;
                    ddPixelFormat.dwGBitMask = 0x0000ff00;
                    ddPixelFormat.dwBBitMask = 0x000000ff;
                    ddPixelFormat.dwRGBAlphaBitMask = 0xff000000;
                    break;
                case SurfaceFormat.Bgr565:
                    ddPixelFormat.dwFlags = DDSPixelFormat.RGB;
                    ddPixelFormat.dwFourCC = 0;
                    ddPixelFormat.dwRGBBitCount = 16;
                    ddPixelFormat.dwRBitMask = 0x0000F800;
                    ddPixelFormat.dwGBitMask = 0x000007E0;
                    ddPixelFormat.dwBBitMask = 0x0000001F;
                    ddPixelFormat.dwRGBAlphaBitMask = 0;   
                    break;
                case SurfaceFormat.Dxt1:
                    // Packs the four ASCII bytes into a uint in machine order, so a little-endian
                    // machine writes them back as the same four characters.
                    code = BitConverter.ToUInt32(Encoding.ASCII.GetBytes("DXT1"), 0);
                    ddPixelFormat.dwFlags = DDSPixelFormat.FourCC;
                    ddPixelFormat.dwFourCC = code;
                    ddPixelFormat.dwRGBBitCount = 0;
                    ddPixelFormat.dwRBitMask = 0;
                    ddPixelFormat.dwGBitMask = 0;
                    ddPixelFormat.dwBBitMask = 0;
                    ddPixelFormat.dwRGBAlphaBitMask = 0;   
                    break;
                case SurfaceFormat.Dxt3:
                    code = BitConverter.ToUInt32(Encoding.ASCII.GetBytes("DXT3"), 0);
                    ddPixelFormat.dwFlags = DDSPixelFormat.FourCC;
                    ddPixelFormat.dwFourCC = code;
                    ddPixelFormat.dwRGBBitCount = 0;
                    ddPixelFormat.dwRBitMask = 0;
                    ddPixelFormat.dwGBitMask = 0;
                    ddPixelFormat.dwBBitMask = 0;
                    ddPixelFormat.dwRGBAlphaBitMask = 0;   
                    break;
            }

            ddCaps2 = new DDCaps2();
            ddCaps2.dwCaps1 = DDSCaps.Texture;
            ddCaps2.dwCaps2 = 0;
            ddCaps2.Reserved1 = 0;
            ddCaps2.Reserved2 = 0;

            // This must run before the caps struct is copied into the descriptor below, because
            // that copy is taken by value.
            if (levels > 1)
                ddCaps2.dwCaps1 |= DDSCaps.MipMap;

            ddSurfaceDesc2 = new DDSurfaceDesc2();
            ddSurfaceDesc2.dwSize = 124;
            ddSurfaceDesc2.dwFlags = DDSDescFlags.Caps | DDSDescFlags.PixelFormat | DDSDescFlags.Height | DDSDescFlags.Width; // 4103
            ddSurfaceDesc2.dwHeight = (uint)height;
            ddSurfaceDesc2.dwWidth = (uint)width;
            // Pitch or linear size stays zero, and its flag is not set.
            ddSurfaceDesc2.dwPitchOrLinearSize = 0;
            ddSurfaceDesc2.dwDepth = 0;
            ddSurfaceDesc2.dwMipMapCount = 0;
            ddSurfaceDesc2.ddpfPixelFormat = this.ddPixelFormat;
            ddSurfaceDesc2.ddsCaps = this.ddCaps2;
            ddSurfaceDesc2.dwReserved2 = 0;

            if (levels > 1)
            {
                ddSurfaceDesc2.dwFlags |= DDSDescFlags.MipMapCount;
                ddSurfaceDesc2.dwMipMapCount = (uint)levels;
            }

            // With zero levels only the header is written; a negative count makes this allocation
            // throw.
            this.levels = new byte[levels][];
        }

        /// <summary>
        /// Copies the caller's array, so later changes to it do not affect the saved file; `level`
        /// must be below the count given to the constructor.
        /// </summary>
        public void SetData(int level, byte[] data)
        {
            this.levels[level] = new byte[data.Length];
            data.CopyTo(levels[level], 0);
        }

        /// <summary>
        /// Overwrites any existing file. Every level must be set first, because a null entry throws
        /// when its length is read. BinaryWriter writes the int magic number as four little-endian
        /// bytes before the descriptor.
        /// </summary>
        public void SaveToFile(string path)
        {
            using (System.IO.BinaryWriter writer = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)))
            {
                writer.Write(DDS_MAGIC_NUMBER);
                writer.Write(StructHelper.SerializeMsg(this.ddSurfaceDesc2));
                foreach (byte[] level in this.levels)
                    writer.Write(level, 0, level.Length);
            }
        }
    }
}

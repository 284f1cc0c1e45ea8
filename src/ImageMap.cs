/*
 * Decodes one texture level into a grid of Color objects and flattens it back into TGA pixel
 * bytes. The constructor takes the padded size, which sets the input's row stride and block
 * layout, and the embedded size, which sets the grid it keeps. Uncompressed data is read pixel by
 * pixel through Color.FromFormat, while DXT1 and DXT3 data are decoded in 4×4 blocks with the
 * palette and alpha helpers. GetRGB and the two ARGB methods then walk the grid row by row, top
 * row first.
 */
using System.Collections.Generic;

namespace NexTexC
{
    public class ImageMap
    {
        /// <summary>
        /// Indexed as [row][column] over the embedded size; cells that the data does not reach stay
        /// null.
        /// </summary>
        Color[][] colors;
        /// <summary>
        /// Holds the embedded size, not the padded size passed to the constructor.
        /// </summary>
        int width;
        int height;

        public ImageMap(int width, int height, byte[] data, SurfaceFormat format)
            : this(width, height, width, height, data, format)
        {
        }

        /// <summary>
        /// Inside this constructor `width` and `height` name the parameters, which are the padded
        /// size, and shadow the fields.
        /// </summary>
        public ImageMap(int width, int height, int embeddedWidth, int embeddedHeight, byte[] data, SurfaceFormat format)
        {
            this.width = embeddedWidth;
            this.height = embeddedHeight;
            this.colors = new Color[embeddedHeight][];
            for (int i = 0; i < embeddedHeight; i++)
                this.colors[i] = new Color[embeddedWidth];

            // Bgr32 and Color keep this default.
            int bytesPerPixel = 4; // ARGB (32 bit) chosen as default
            int index = 0;

            switch (format)
            {
                case SurfaceFormat.Bgr565:
                    bytesPerPixel = 2;
                    break;
                // Each DXT1 block is 8 bytes: two 565 colours, then one byte per row holding four
                // 2-bit palette indices, with the lowest two bits for the leftmost pixel. Blocks
                // run left to right across the padded width, then move down four rows.
                case SurfaceFormat.Dxt1:
                    {
                        int x = 0, y = 0;
                        while (index < data.Length)
                        {
                            Color[] dxt = GetDXTColors(data, ref index);

                            for (int j = 0; j < 4; j++) // 4 lines
                            {
                                byte first, second, third, fourth;

                                // Example: row byte 0xE4 gives first 3, second 2, third 1, fourth
                                // 0, so pixels x to x+3 take palette entries 0, 1, 2, 3.
                                first = (byte)((data[index] & 0xc0) >> 6);
                                second = (byte)((data[index] & 0x30) >> 4);
                                third = (byte)((data[index] & 0x0c) >> 2);
                                fourth = (byte)(data[index] & 0x03);
                                index++;

                                // These nested checks drop pixels in the padding to the right of
                                // or below the embedded size, while the row byte is still
                                // consumed.
                                if ((j + y) < embeddedHeight && x < embeddedWidth)
                                {
                                    this.colors[j + y][x] = dxt[fourth];
                                    if ((x + 1) < embeddedWidth)
                                    {
                                        this.colors[j + y][1 + x] = dxt[third];
                                        if ((x + 2) < embeddedWidth)
                                        {
                                            this.colors[j + y][2 + x] = dxt[second];
                                            if ((x + 3) < embeddedWidth)
                                            {
                                                this.colors[j + y][3 + x] = dxt[first];
                                            }
                                        }
                                    }
                                }
                            }

                            // Wraps on the padded width. Example: a padded width of 8 gives two
                            // blocks per block row, so the third block starts at x 0, y 4.
                            x += 4;
                            if (x >= width)
                            {
                                x = 0;
                                y += 4;
                            }
                        }
                    }
                    return;
                // DXT3 blocks are 16 bytes: 8 bytes of explicit 4-bit alpha first, then the DXT1
                // colour layout, whose palette here always takes the four-colour form.
                case SurfaceFormat.Dxt3:
                    {
                        int x = 0, y = 0;
                        while (index < data.Length)
                        {
                            byte[,] dxtAlpha = GetDXTAlphas(data, ref index);
                            Color[] dxtColor = GetDXTColors(data, ref index, true);

                            for (int j = 0; j < 4; j++) // 4 lines
                            {
                                byte first, second, third, fourth;

                                first = (byte)((data[index] & 0xc0) >> 6);
                                second = (byte)((data[index] & 0x30) >> 4);
                                third = (byte)((data[index] & 0x0c) >> 2);
                                fourth = (byte)(data[index] & 0x03);
                                index++;

                                if ((j + y) < embeddedHeight && x < embeddedWidth)
                                {
                                    // Alpha comes from the explicit table and only red, green and
                                    // blue come from the palette, so any palette alpha is
                                    // discarded.
                                    this.colors[j + y][x] = Color.FromARGB(dxtAlpha[j, 0], dxtColor[fourth].Red, dxtColor[fourth].Green, dxtColor[fourth].Blue);
                                    if ((x + 1) < embeddedWidth)
                                    {
                                        this.colors[j + y][1 + x] = Color.FromARGB(dxtAlpha[j, 1], dxtColor[third].Red, dxtColor[third].Green, dxtColor[third].Blue);
                                        if ((x + 2) < embeddedWidth)
                                        {
                                            this.colors[j + y][2 + x] = Color.FromARGB(dxtAlpha[j, 2], dxtColor[second].Red, dxtColor[second].Green, dxtColor[second].Blue);
                                            if ((x + 3) < embeddedWidth)
                                            {
                                                this.colors[j + y][3 + x] = Color.FromARGB(dxtAlpha[j, 3], dxtColor[first].Red, dxtColor[first].Green, dxtColor[first].Blue);
                                            }
                                        }
                                    }
                                }
                            }

                            x += 4;
                            if (x >= width)
                            {
                                x = 0;
                                y += 4;
                            }
                        }
                    }
                    return;
            }

            // Uncompressed data spans the full padded grid, so each row advances the index by the
            // padded width even when only the embedded part is kept. Example: padded width 8,
            // embedded width 5, Bgr32: each row consumes 32 bytes, and 12 of them are skipped.
            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    if (j < embeddedHeight && i < embeddedWidth)
                        this.colors[j][i] = Color.FromFormat(data, index, format);

                    index += bytesPerPixel;
                }
            }
        }

        Color[] GetDXTColors(byte[] data, ref int startIndex)
        {
            return this.GetDXTColors(data, ref startIndex, false);
        }

        /// <summary>
        /// Decodes the two endpoint colours and advances startIndex by 4, so the caller continues
        /// at the index bytes. With dxt3 set, or when the first colour's Value exceeds the
        /// second's, entries 2 and 3 are the two-thirds and one-third blends. Otherwise entry 2 is
        /// the midpoint and entry 3 is transparent black. Example midpoint: red 200 and 100 give
        /// 100 + 50 = 150, and alpha 255 in both gives 127 + 127 = 254 because each half is
        /// truncated.
        /// </summary>
        Color[] GetDXTColors(byte[] data, ref int startIndex, bool dxt3)
        {
            Color[] result = new Color[4];
            result[0] = Color.FromFormat(data, startIndex, SurfaceFormat.Bgr565);
            startIndex += 2;
            result[1] = Color.FromFormat(data, startIndex, SurfaceFormat.Bgr565);
            startIndex += 2;

            if(dxt3 || result[0].Value > result[1].Value) {
                result[2] = result[0] * (2.0/3.0) + result[1] * (1.0/3.0);
                result[3] = result[0] * (1.0/3.0) + result[1] * (2.0/3.0);
            }
            else {
                result[2] = result[0] * (1.0 / 2.0) + result[1] * (1.0 / 2.0);
                result[3] = Color.FromARGB(0, 0, 0, 0);
                
            }

            return result;
        }

        /// <summary>
        /// Reads two bytes per row, and in each byte the low nibble belongs to the left pixel of
        /// its pair. Each 4-bit value n is scaled by n*255/15, that is n*17, so 0xA gives 170 and
        /// 0xF gives 255; startIndex advances by 8.
        /// </summary>
        byte[,] GetDXTAlphas(byte[] data, ref int startIndex)
        {
            byte[,] result = new byte[4, 4];
            for (int i = 0; i < 4; i++)
            {
                result[i, 1] = (byte)((((data[startIndex] & 0xf0) >> 4) * 255) / 15);
                result[i, 0] = (byte)((((data[startIndex] & 0x0f)) * 255) / 15);
                startIndex++;
                result[i, 3] = (byte)((((data[startIndex] & 0xf0) >> 4) * 255) / 15);
                result[i, 2] = (byte)((((data[startIndex] & 0x0f)) * 255) / 15);
                startIndex++;
            }

            return result;
        }

        /// <summary>
        /// Produces 3 bytes per pixel in blue, green, red order; every cell must be filled, or a
        /// null cell throws here.
        /// </summary>
        public byte[] GetRGB()
        {
            // could be optimized by setting total array size: width * height * 3
            List<byte> rgb = new List<byte>();

            for (int j = 0; j < this.height; j++)
            {
                for (int i = 0; i < this.width; i++)
                {
                    rgb.AddRange(this.colors[j][i].GetRGB());
                }
            }

            return rgb.ToArray();
        }

        /// <summary>
        /// Writes 4 bytes per pixel in the Color's stored order (blue, green, red, alpha) at offset
        /// (row * width + column) * 4, where width is the embedded width.
        /// </summary>
        public byte[] GetARGB()
        {
            // array size 4 per pixel: width * height * 4 => ARGB
            byte[] argb = new byte[this.width * this.height * 4];

            for (int j = 0; j < this.height; j++)
            {
                for (int i = 0; i < this.width; i++)
                {
                    int index = (j * width + i) * 4;
                    byte[] temp = this.colors[j][i].GetARGB();
                    argb[index] = temp[0];
                    argb[index + 1] = temp[1];
                    argb[index + 2] = temp[2];
                    argb[index + 3] = temp[3];
                }
            }

            return argb;
        }


        /// <summary>
        /// Produces the same bytes as GetARGB, built through a growing list.
        /// </summary>
        public byte[] GetARGB2()
        {
            // could be optimized by setting total array size: width * height * 4 => ARGB
            List<byte> argb = new List<byte>();

            for (int j = 0; j < this.height; j++)
            {
                for (int i = 0; i < this.width; i++)
                {
                    argb.AddRange(this.colors[j][i].GetARGB());
                }
            }

            return argb.ToArray();
        }
    }
}

/*
 * Holds one 32-bit pixel as four bytes in blue, green, red, alpha order and builds it from the
 * source pixel formats. FromFormat reads a pixel at a buffer offset, and FromRGB565 expands packed
 * 16-bit colour. The operators scale and add colours with per-channel clamping to blend
 * compressed-block palettes, and each one returns a new instance over its own array.
 */
using System;
using System.Collections.Generic;

namespace NexTexC
{
    public class Color
    {
        public byte[] components;

        private Color(byte alpha, byte red, byte green, byte blue)
        {
            this.components = new byte[] { blue, green, red, alpha };
        }

        /// <summary>
        /// Reads the bytes as one uint in machine order; on little-endian hardware alpha is the top
        /// byte, then red, green, blue, so colours with equal alpha compare by red first.
        /// </summary>
        public uint Value { get { return BitConverter.ToUInt32(components, 0); } }

        public byte Alpha { get { return components[3]; } set { components[3] = value; } }
        public byte Red { get { return components[2]; } set { components[2] = value; } }
        public byte Green { get { return components[1]; } set { components[1] = value; } }
        public byte Blue { get { return components[0]; } set { components[0] = value; } }

        public static Color FromARGB(byte alpha, byte red, byte green, byte blue)
        {
            return new Color(alpha, red, green, blue);
        }

        public static Color FromRGB(byte red, byte green, byte blue)
        {
            return new Color(255, red, green, blue);
        }

        /// <summary>
        /// `first` is the high byte of the 16-bit value; each field is rescaled by multiplying by
        /// 255 and dividing by its maximum. Example: high 0xF8, low 0x1F gives red 31 to 255, green
        /// 0, blue 31 to 255.
        /// </summary>
        public static Color FromRGB565(byte first, byte second)
        {
            byte r, g, b;

            r = (byte)((((first & 0xf8) >> 3) * 255) / 31);
            g = (byte)((((first & 0x07) << 3 | (second & 0xe0) >> 5) * 255) / 63);
            b = (byte)(((second & 0x1f) * 255) / 31);
           
            return Color.FromRGB(r, g, b);
        }

        /// <summary>
        /// Bytes are stored blue first; the 565 case reads a little-endian pair, so the second byte
        /// is the high half. Bgr32 skips its fourth byte and yields alpha 255.
        /// </summary>
        public static Color FromFormat(byte[] data, int startIndex, SurfaceFormat format)
        {
            switch(format)
            {
                case SurfaceFormat.Bgr32:
                    return FromRGB(data[startIndex + 2], data[startIndex + 1], data[startIndex]);
                case SurfaceFormat.Color:
                    return FromARGB(data[startIndex + 3], data[startIndex + 2], data[startIndex + 1], data[startIndex]);
                case SurfaceFormat.Bgr565:
                    return FromRGB565(data[startIndex + 1], data[startIndex]);
                default:
                    throw new InvalidOperationException("no supported color format");
            }
        }

        /// <summary>
        /// All four channels, alpha included, are scaled and clamped to 0..255 so a byte never
        /// wraps.
        /// </summary>
        public static Color operator *(Color c0, int scalar)
        {
            byte[] components = c0.GetARGB();
            for (int i = 0; i < components.Length; i++)
            {
                int temp = components[i] * scalar;
                if (temp > 255)
                    components[i] = 255;
                else if (temp < 0)
                    components[i] = 0;
                else
                    components[i] = (byte)temp; 
            }

            return Color.FromARGB(components[3], components[2], components[1], components[0]);
        }

        /// <summary>
        /// Products are truncated toward zero by the byte cast, not rounded.
        /// </summary>
        public static Color operator *(Color c0, double scalar)
        {
            byte[] components = c0.GetARGB();
            for (int i = 0; i < components.Length; i++)
            {
                double temp = components[i] * scalar;
                if (temp > 255.0f)
                    components[i] = 255;
                else if (temp < 0.0f)
                    components[i] = 0;
                else
                    components[i] = (byte)temp; 
            }

            return Color.FromARGB(components[3], components[2], components[1], components[0]);
        }

        /// <summary>
        /// Saturates at 255 per channel; red 200 plus red 100 gives 255.
        /// </summary>
        public static Color operator +(Color c0, Color c1)
        {
            byte[] comp0 = c0.GetARGB();
            byte[] comp1 = c1.GetARGB();
            byte[] comp2 = new byte[4];

            for (int i = 0; i < comp0.Length; i++)
            {
                int temp = comp0[i] + comp1[i];
                if (temp > 255)
                    comp2[i] = 255;
                else if (temp < 0)
                    comp2[i] = 0;
                else
                    comp2[i] = (byte)temp;
            }

            return Color.FromARGB(comp2[3], comp2[2], comp2[1], comp2[0]);
        }

        /// <summary>
        /// Returns blue, green, red in that order, despite the name.
        /// </summary>
        public byte[] GetRGB()
        {
            return new byte[] { this.components[0], this.components[1], this.components[2] };
        }

        /// <summary>
        /// Returns a copy in stored order, blue first, so callers can change it without touching
        /// this colour.
        /// </summary>
        public byte[] GetARGB()
        {
            byte[] temp = new byte[4];
            this.components.CopyTo(temp, 0);
            return temp;
        }
    }
}

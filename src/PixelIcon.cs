/*
 * Turns a numbered built-in icon into a 32 by 32 grid of colours for the game to paint. A caller
 * passes an icon number to Draw, which checks it against the stored table, decodes that entry's
 * text into bytes and reads the bytes four at a time into colours. No state changes between calls,
 * so calls may come in any order.
 */
using System;
using System.Linq;
using UnityEngine;

namespace FanDarkAbilities
{
    internal static partial class PixelIcon
    {
        /// <summary>
        /// Each entry is a base64 string, and its position in the array is its icon number. Draw
        /// bounds its index check by Data.Length, so adding an entry widens the accepted range by
        /// one. The art is missing, so each of the 57 gift indices holds 4096 zero bytes: a blank,
        /// transparent grid.
        /// </summary>
        private static readonly string[] Data = Enumerable.Repeat(Convert.ToBase64String(new byte[32 * 32 * 4]), 57).ToArray();

        /// <summary>
        /// Builds the pixel array from a fresh decode of the chosen entry on every call, with
        /// nothing cached.
        /// </summary>
        public static Color[] Draw(int index, bool cursed)
        {
            // With the 57 entries here, indices 0 to 56 pass, while -1 or 57 throw before any
            // decoding is done.
            if (index < 0 || index >= Data.Length)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            // Text that is not valid base64 makes this call throw a FormatException.
            byte[] raw = Convert.FromBase64String(Data[index]);
            // Holds 32 * 32 = 1024 colours, so the decoded data must hold at least 4096 bytes or
            // the loop's indexing throws.
            Color[] pixels = new Color[32 * 32];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Pixel i reads bytes 4i to 4i+3 as red, green, blue and alpha, so pixel 2 uses
                // bytes 8 to 11. Unity converts Color32 to Color by scaling each 0 to 255 byte
                // into 0 to 1, so 255 becomes 1.0.
                pixels[i] = new Color32(raw[i * 4], raw[i * 4 + 1], raw[i * 4 + 2], raw[i * 4 + 3]);
            }

            // The array is newly allocated on each call, so a caller may change it without
            // affecting later results.
            return pixels;
        }
    }
}

/*
 * Holds the shared UI palette: opaque colours come from packed 0xRRGGBB integers through Hex, and
 * translucent ones are spelled out as float RGBA so they can carry alpha.
 */
using UnityEngine;

namespace WheresMyLoot.Unity
{
    // The game's own colours: dark slate-green panels, an amber border glow,
    // amber headers.
    internal static class Theme
    {
        public static Color Hex(int rgb)
        {
            // Each shift and mask takes one byte and divides it by 255; for 0xFBB040 red is 0xFB =
            // 251, giving 0.984. Alpha is always 1.
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
        }

        public static readonly Color Amber     = Hex(0xFBB040);
        public static readonly Color AmberDim  = Hex(0xDB9B39);
        public static readonly Color AmberDark = Hex(0x8A6A3A);
        /// <summary>
        /// Written as floats because Hex always returns full alpha.
        /// </summary>
        public static readonly Color Line      = new Color(0.984f, 0.690f, 0.251f, 0.55f); // #fbb040 @.55
        public static readonly Color LineFaint = new Color(0.984f, 0.690f, 0.251f, 0.25f);
        public static readonly Color Panel     = new Color(0.024f, 0.040f, 0.047f, 0.86f); // #060a0c @.86
        public static readonly Color Cell      = new Color(0f, 0f, 0f, 0.42f);
        public static readonly Color Popup     = new Color(0.016f, 0.027f, 0.031f, 0.97f);
        public static readonly Color Text      = Hex(0xF1ECE2);
        public static readonly Color Text2     = Hex(0xC9C4BA);
        public static readonly Color Text3     = Hex(0x8E8A82);
        public static readonly Color Ink       = Color.black;
        public static readonly Color Warn      = Hex(0xA31D21);
        /// <summary>
        /// Ghost buttons use Clear as their normal colour and this as their hover colour.
        /// </summary>
        public static readonly Color Hover     = new Color(0.984f, 0.690f, 0.251f, 0.16f);
        public static readonly Color Clear     = new Color(0f, 0f, 0f, 0f);
    }
}

/*
 * An RGB colour with byte channels that clamps its int arguments, so Rgb(300, -5, 128) holds 255,
 * 0, 128.
 */
namespace MuninMap.Tiles
{
    // Colours in 0..255 channels.
    internal static class Palette
    {
        public struct Rgb
        {
            public byte r, g, b;

            // Channels outside 0..255 are clamped.
            public Rgb(int r, int g, int b)
            {
                this.r = Clamp(r); this.g = Clamp(g); this.b = Clamp(b);
            }

            private static byte Clamp(int v) { return (byte)(v < 0 ? 0 : v > 255 ? 255 : v); }
        }
    }
}

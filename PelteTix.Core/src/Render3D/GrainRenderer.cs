/*
 * RenderColor holds an 8-bit RGB colour and packs it into an opaque 32-bit ARGB integer.
 * RenderMaterial groups the colours used for front, back, burning and cut faces, an ambient level,
 * a light direction and a back-face culling flag. Clone builds a new material carrying the same
 * values in all eight fields.
 */
namespace PelteTix.Core.Render3D
{
    public struct RenderColor
    {
        public RenderColor(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        /// <summary>
        /// Each channel is clamped to 0..255 before the byte cast, so 300 becomes 255 and -4
        /// becomes 0 instead of wrapping.
        /// </summary>
        public RenderColor(int r, int g, int b)
        {
            R = (byte)(r < 0 ? 0 : r > 255 ? 255 : r);
            G = (byte)(g < 0 ? 0 : g > 255 ? 255 : g);
            B = (byte)(b < 0 ? 0 : b > 255 ? 255 : b);
        }

        public readonly byte R;

        public readonly byte G;

        public readonly byte B;

        public int ToArgb()
        {
            // Alpha goes in the top byte and R, G, B in the next three; unchecked is needed
            // because 0xFF000000 exceeds int.MaxValue. For example, (196, 168, 132) packs to
            // 0xFFC4A884.
            return unchecked((int)0xFF000000) | (R << 16) | (G << 8) | B;
        }
    }

    public sealed class RenderMaterial
    {
        public RenderMaterial Clone()
        {
            return new RenderMaterial
            {
                Face = Face,
                BackFace = BackFace,
                BurningFace = BurningFace,
                BurningBackFace = BurningBackFace,
                CutFace = CutFace,
                Ambient = Ambient,
                LightDirection = LightDirection,
                CullBackFaces = CullBackFaces
            };
        }

        public RenderColor Face = new RenderColor(196, 168, 132);

        public RenderColor BackFace = new RenderColor(120, 96, 72);

        public RenderColor CutFace = new RenderColor(176, 150, 116);

        public RenderColor BurningFace = new RenderColor(198, 74, 58);

        public RenderColor BurningBackFace = new RenderColor(122, 46, 36);

        public double Ambient = 0.28;

        public Vec3 LightDirection = new Vec3(0.35, 0.45, 1.0);

        public bool CullBackFaces = true;
    }
}

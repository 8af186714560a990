// "Texture2D <asset> [colour] [WxH]": one flat colour (default neutral grey), SurfaceFormat.Color,
// no mipmaps, default 16x16.
namespace ContentGen
{
    static class TextureWriter
    {
        public static void Write(string outputDir, string name, string[] args)
        {
            int width, height;
            Xnb.Size(args, 16, out width, out height);
            byte[] rgba = Xnb.Colour(args);
            Xnb.Write(outputDir, name, new[] { Xnb.Reader("Texture2DReader") }, 0,
                w => Xnb.WriteTexture(w, width, height, rgba));
        }
    }
}

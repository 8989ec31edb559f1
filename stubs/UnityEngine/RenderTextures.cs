// Stand-in for UnityEngine's Texture, Texture2D, ImageConversion and Sprite: pixels kept in memory, images decoded by StbImageSharp (engine not available here).
using System;
using StbImageSharp;

namespace UnityEngine;

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
}

public class Texture2D : Texture
{
    private Color[] m_pixels;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
    {
        if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive");
        name = "";
        this.width = width;
        this.height = height;
        m_pixels = new Color[width * height];
    }

    // (0, 0) is the bottom-left pixel; out-of-range coordinates wrap or clamp by wrapMode
    private int Index(int x, int y) => Wrap(y, height) * width + Wrap(x, width);
    private int Wrap(int v, int n) => wrapMode == TextureWrapMode.Repeat ? ((v % n) + n) % n : Math.Clamp(v, 0, n - 1);
    public void SetPixel(int x, int y, Color color) => m_pixels[Index(x, y)] = color;
    public Color GetPixel(int x, int y) => m_pixels[Index(x, y)];
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }   // the GPU upload: nothing to do here

    internal bool Decode(byte[] data)
    {
        ImageResult img;
        // StbImageSharp also reads formats such as BMP, TGA and GIF, so bytes that Unity's
        // LoadImage would reject can decode here.
        try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
        catch (Exception) { return false; }
        if (img == null || img.Width <= 0 || img.Height <= 0) return false;
        var px = new Color[img.Width * img.Height];
        for (int y = 0; y < img.Height; y++)
            for (int x = 0; x < img.Width; x++)
            {
                int s = ((img.Height - 1 - y) * img.Width + x) * 4;   // decoded rows run top-down
                px[y * img.Width + x] = new Color(img.Data[s] / 255f, img.Data[s + 1] / 255f, img.Data[s + 2] / 255f, img.Data[s + 3] / 255f);
            }
        width = img.Width;
        height = img.Height;
        m_pixels = px;
        return true;
    }
}

public static class ImageConversion
{
    // PNG/JPG bytes replace the texture's size and pixels; false (texture unchanged) when they don't decode
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
    {
        if (tex == null) throw new ArgumentNullException(nameof(tex));
        // markNonReadable is ignored, so GetPixel keeps working afterwards, while in Unity passing
        // true makes the pixels unreadable from script.
        return data != null && data.Length > 0 && tex.Decode(data);
    }
}

public class Sprite : Object
{
    public Texture2D texture { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
    {
        if (texture == null) throw new ArgumentNullException(nameof(texture));
        if (rect.x < 0f || rect.y < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            throw new ArgumentException("Could not create sprite: the rect is outside the texture");
        // rect is only checked and pivot and pixelsPerUnit are dropped, while Unity keeps all
        // three on the sprite.
        return new Sprite { name = "", texture = texture };
    }
}

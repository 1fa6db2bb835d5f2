// Stand-in for the Godot engine's C# API (GodotSharp 4.4): images and textures, with only the members this mod, the game stand-in and the example host call; no renderer (PNG/JPG via StbImageSharp, PNG out via StbImageWriteSharp).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Godot
{
    /// <summary>Holds pixels in its format (8-bit, 32-bit float and 16-bit half channels; no compressed formats).
    /// Mipmaps are not kept: GenerateMipmaps does nothing.</summary>
    public class Image : Resource
    {
        public enum Format : long
        {
            L8, La8, R8, Rg8, Rgb8, Rgba8, Rgba4444, Rgb565, Rf, Rgf, Rgbf, Rgbaf, Rh, Rgh, Rgbh, Rgbah, Rgbe9995, Dxt1, Dxt3, Dxt5,
            RgtcR, RgtcRg, BptcRgba, BptcRgbf, BptcRgbfu, Etc, Etc2R11, Etc2R11S, Etc2Rg11, Etc2Rg11S, Etc2Rgb8, Etc2Rgba8, Etc2Rgb8A1,
            Etc2RaAsRg, Dxt5RaAsRg, Astc4X4, Astc4X4Hdr, Astc8X8, Astc8X8Hdr, Max,
        }
        public enum Interpolation : long { Nearest, Bilinear, Cubic, Trilinear, Lanczos }

        private int _w, _h;
        private Format _format = Format.L8;
        private byte[] _data = System.Array.Empty<byte>();

        public Image() { }

        // Channels and bytes per channel of a supported format (0 channels: unsupported).
        private static (int ch, int size) Layout(Format f) => f switch
        {
            Format.L8 or Format.R8 => (1, 1), Format.La8 or Format.Rg8 => (2, 1), Format.Rgb8 => (3, 1), Format.Rgba8 => (4, 1),
            Format.Rf => (1, 4), Format.Rgf => (2, 4), Format.Rgbf => (3, 4), Format.Rgbaf => (4, 4),
            Format.Rh => (1, 2), Format.Rgh => (2, 2), Format.Rgbh => (3, 2), Format.Rgbah => (4, 2),
            _ => (0, 0),
        };
        private static int Bpp(Format f) { var (c, s) = Layout(f); return c * s; }
        private static bool Supported(Format f)
        {
            // Godot supports every format listed in Format, including the packed ones (Rgba4444,
            // Rgb565, Rgbe9995) and the block-compressed ones. This stub has a pixel layout only
            // for the 8-bit, float and half formats, so CreateEmpty, CreateFromData and Convert
            // log an error and do nothing for the rest.
            if (Bpp(f) > 0) return true;
            GD.PushError($"Image: format {f} is not supported by the stand-in.");
            return false;
        }

        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
        {
            var img = new Image();
            // This stub ignores useMipmaps. Godot allocates the full mipmap chain after the base
            // level when it is true.
            if (width > 0 && height > 0 && Supported(format)) img.Set(width, height, format, new byte[width * height * Bpp(format)]);
            return img;
        }

        public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
        {
            var img = new Image();
            if (width <= 0 || height <= 0 || !Supported(format)) return img;
            int need = width * height * Bpp(format);
            // With useMipmaps, this stub accepts any buffer at least one level long and keeps only
            // the first level. Godot instead requires exactly the size of the base level plus its
            // mipmap chain.
            if (data == null || data.Length < need || (!useMipmaps && data.Length != need))
            { GD.PushError($"Image.CreateFromData: expected {need} bytes for {width}x{height} {format}, got {data?.Length ?? 0}."); return img; }
            img.Set(width, height, format, data.Take(need).ToArray());
            return img;
        }

        private void Set(int w, int h, Format f, byte[] data) { _w = w; _h = h; _format = f; _data = data; }

        public int GetWidth() => _w;
        public int GetHeight() => _h;
        public Vector2I GetSize() => new Vector2I(_w, _h);
        public Format GetFormat() => _format;
        public byte[] GetData() => (byte[])_data.Clone();
        public bool IsEmpty() => _data.Length == 0;
        public bool IsCompressed() => false;
        public Error Decompress() => Error.Ok;
        public Error GenerateMipmaps(bool renormalize = false) => Error.Ok;

        public Color GetPixel(int x, int y)
        {
            if (x < 0 || y < 0 || x >= _w || y >= _h) { GD.PushError($"Image.GetPixel: ({x}, {y}) out of bounds."); return default; }
            var (ch, size) = Layout(_format);
            int o = (y * _w + x) * ch * size;
            float C(int i) => size == 1 ? _data[o + i] / 255f : size == 4 ? BitConverter.ToSingle(_data, o + i * 4) : (float)BitConverter.ToHalf(_data, o + i * 2);
            return _format switch
            {
                Format.L8 => new Color(C(0), C(0), C(0)),
                Format.La8 => new Color(C(0), C(0), C(0), C(1)),
                _ => new Color(C(0), ch > 1 ? C(1) : 0, ch > 2 ? C(2) : 0, ch > 3 ? C(3) : 1),
            };
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= _w || y >= _h) { GD.PushError($"Image.SetPixel: ({x}, {y}) out of bounds."); return; }
            var (ch, size) = Layout(_format);
            int o = (y * _w + x) * ch * size;
            float[] v = _format == Format.L8 || _format == Format.La8
                ? new[] { Math.Max(color.R, Math.Max(color.G, color.B)), color.A }
                : new[] { color.R, color.G, color.B, color.A };
            for (int i = 0; i < ch; i++)
            {
                if (size == 1) _data[o + i] = (byte)Math.Clamp(MathF.Round(v[i] * 255f), 0f, 255f);
                else if (size == 4) BitConverter.TryWriteBytes(_data.AsSpan(o + i * 4), v[i]);
                else BitConverter.TryWriteBytes(_data.AsSpan(o + i * 2), (Half)v[i]);
            }
        }

        public void Fill(Color color)
        {
            if (_w == 0) return;
            SetPixel(0, 0, color);
            int bpp = Bpp(_format);
            for (int o = bpp; o < _data.Length; o += bpp) System.Array.Copy(_data, 0, _data, o, bpp);
        }

        public void Convert(Format format)
        {
            if (format == _format || !Supported(format)) return;
            Image src = Copy();
            Set(_w, _h, format, new byte[_w * _h * Bpp(format)]);
            for (int y = 0; y < _h; y++) for (int x = 0; x < _w; x++) SetPixel(x, y, src.GetPixel(x, y));
        }

        /// <summary>Nearest or bilinear sampling (Cubic, Trilinear and Lanczos are done bilinearly).</summary>
        public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
        {
            if (width <= 0 || height <= 0 || _w == 0) { GD.PushError("Image.Resize: empty image or size."); return; }
            Image src = Copy();
            Set(width, height, _format, new byte[width * height * Bpp(_format)]);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    float sx = (x + 0.5f) * src._w / width - 0.5f, sy = (y + 0.5f) * src._h / height - 0.5f;
                    if (interpolation == Interpolation.Nearest)
                    { SetPixel(x, y, src.GetPixel(Math.Clamp((int)MathF.Round(sx), 0, src._w - 1), Math.Clamp((int)MathF.Round(sy), 0, src._h - 1))); continue; }
                    int x0 = Math.Clamp((int)MathF.Floor(sx), 0, src._w - 1), y0 = Math.Clamp((int)MathF.Floor(sy), 0, src._h - 1);
                    int x1 = Math.Min(x0 + 1, src._w - 1), y1 = Math.Min(y0 + 1, src._h - 1);
                    float fx = Math.Clamp(sx - x0, 0f, 1f), fy = Math.Clamp(sy - y0, 0f, 1f);
                    Color top = src.GetPixel(x0, y0).Lerp(src.GetPixel(x1, y0), fx), bottom = src.GetPixel(x0, y1).Lerp(src.GetPixel(x1, y1), fx);
                    SetPixel(x, y, top.Lerp(bottom, fy));
                }
        }

        /// <summary>Copies srcRect of src (same format) to dst, clipped to both images.</summary>
        public void BlitRect(Image src, Rect2I srcRect, Vector2I dst)
        {
            if (src == null || src._format != _format) { GD.PushError("Image.BlitRect: source missing or of another format."); return; }
            int bpp = Bpp(_format);
            for (int y = 0; y < srcRect.Size.Y; y++)
                for (int x = 0; x < srcRect.Size.X; x++)
                {
                    int sx = srcRect.Position.X + x, sy = srcRect.Position.Y + y, dx = dst.X + x, dy = dst.Y + y;
                    if (sx < 0 || sy < 0 || sx >= src._w || sy >= src._h || dx < 0 || dy < 0 || dx >= _w || dy >= _h) continue;
                    System.Array.Copy(src._data, (sy * src._w + sx) * bpp, _data, (dy * _w + dx) * bpp, bpp);
                }
        }

        internal Image Copy() { var i = new Image(); i.Set(_w, _h, _format, (byte[])_data.Clone()); i.ResourceName = ResourceName; return i; }

        /// <summary>PNG or JPG (res:// and user:// paths allowed); null when the file is missing or unreadable.</summary>
        public static Image LoadFromFile(string path)
        {
            string p = ProjectSettings.GlobalizePath(path);
            if (!File.Exists(p)) { GD.PushError($"Image.LoadFromFile: file not found: {path}"); return null; }
            try
            {
                StbImageSharp.ImageResult r = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(p), StbImageSharp.ColorComponents.Default);
                Format f = r.Comp switch
                {
                    StbImageSharp.ColorComponents.Grey => Format.L8,
                    StbImageSharp.ColorComponents.GreyAlpha => Format.La8,
                    StbImageSharp.ColorComponents.RedGreenBlue => Format.Rgb8,
                    _ => Format.Rgba8,
                };
                var img = new Image();
                img.Set(r.Width, r.Height, f, r.Data);
                return img;
            }
            catch (Exception e) { GD.PushError($"Image.LoadFromFile: cannot read {path}: {e.Message}"); return null; }
        }

        /// <summary>Writes a PNG (float and half formats are written as 8-bit).</summary>
        public Error SavePng(string path)
        {
            if (_w == 0) return Error.InvalidData;
            Image img = this;
            if (_format != Format.L8 && _format != Format.La8 && _format != Format.Rgb8 && _format != Format.Rgba8)
            { img = Copy(); img.Convert(Layout(_format).ch == 4 ? Format.Rgba8 : Format.Rgb8); }
            var comp = img._format switch
            {
                Format.L8 => StbImageWriteSharp.ColorComponents.Grey,
                Format.La8 => StbImageWriteSharp.ColorComponents.GreyAlpha,
                Format.Rgb8 => StbImageWriteSharp.ColorComponents.RedGreenBlue,
                _ => StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha,
            };
            try
            {
                using FileStream fs = File.Create(ProjectSettings.GlobalizePath(path));
                new StbImageWriteSharp.ImageWriter().WritePng(img._data, _w, _h, comp, fs);
                return Error.Ok;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return Error.FileCantWrite; }
        }
    }

    public class Texture2D : Resource
    {
        internal Texture2D() { }
        internal virtual Image Source => null;
        public int GetWidth() => Source?.GetWidth() ?? 0;
        public int GetHeight() => Source?.GetHeight() ?? 0;
        public Vector2 GetSize() => new Vector2(GetWidth(), GetHeight());
        /// <summary>A copy of the texture's pixels.</summary>
        public Image GetImage() => Source?.Copy();
    }

    /// <summary>Keeps (a copy of) the image it was created from.</summary>
    public class ImageTexture : Texture2D
    {
        private Image _image;
        public ImageTexture() { }
        internal override Image Source => _image;
        /// <summary>
        /// A null image gives a texture of size 0 in this stub. Godot reports an error for a null
        /// or empty image and returns null instead of a texture.
        /// </summary>
        public static ImageTexture CreateFromImage(Image image) => new ImageTexture { _image = image?.Copy() };
        /// <summary>
        /// Godot requires the new image to match the texture's size, format and mipmap use, and
        /// rejects it otherwise. This stub replaces the pixels with any image, including null.
        /// </summary>
        public void Update(Image image) => _image = image?.Copy();
    }

    /// <summary>No renderer: reads back a blank Rgba8 image of its viewport's size.</summary>
    public class ViewportTexture : Texture2D
    {
        private readonly Viewport _viewport;
        public ViewportTexture() { }
        internal ViewportTexture(Viewport viewport) { _viewport = viewport; }
        internal override Image Source
        {
            get
            {
                Vector2 s = _viewport?.GetVisibleRect().Size ?? Vector2.Zero;
                return s.X > 0 && s.Y > 0 ? Image.CreateEmpty((int)s.X, (int)s.Y, false, Image.Format.Rgba8) : null;
            }
        }
    }

    public class TextureLayered : Resource
    {
        internal readonly List<Image> Layers = new List<Image>();
        internal TextureLayered() { }
        public int GetLayers() => Layers.Count;
        /// <summary>
        /// An out-of-range layer gives null here without a message. Godot also prints an error.
        /// </summary>
        public Image GetLayerData(int layer) => layer >= 0 && layer < Layers.Count ? Layers[layer].Copy() : null;
    }

    public class ImageTextureLayered : TextureLayered
    {
        internal ImageTextureLayered() { }

        /// <summary>Keeps copies of the layers; they must be non-empty and of one size and format.</summary>
        public Error CreateFromImages(Collections.Array<Image> images)
        {
            if (images == null || images.Count == 0 || images.Any(i => i == null || i.IsEmpty())) return Error.InvalidParameter;
            Image a = images[0];
            if (images.Any(i => i.GetSize() != a.GetSize() || i.GetFormat() != a.GetFormat()))
            { GD.PushError("ImageTextureLayered.CreateFromImages: the images differ in size or format."); return Error.InvalidParameter; }
            Layers.Clear();
            Layers.AddRange(images.Select(i => i.Copy()));
            return Error.Ok;
        }
    }

    public class Texture2DArray : ImageTextureLayered
    {
        public Texture2DArray() { }
    }
}

// A plain stand-in for Paint.NET's plug-in API (Paint.NET is Windows-only): colours, geometry,
// support info and services, with only the members that the plug-in, the example and the tests call.
using PaintDotNet.Imaging;
using PaintDotNet.Rendering;

namespace PaintDotNet
{
    public struct ColorBgra
    {
        public byte B, G, R, A;

        public static ColorBgra Black => FromBgra(0, 0, 0, 255);
        public static ColorBgra White => FromBgra(255, 255, 255, 255);

        public static ColorBgra FromBgra(byte b, byte g, byte r, byte a) => new() { B = b, G = g, R = r, A = a };
        public static ColorBgra FromOpaqueInt32(int rgb) => FromBgra((byte)rgb, (byte)(rgb >> 8), (byte)(rgb >> 16), 255);
        public static int ToOpaqueInt32(ColorBgra color) => color.R << 16 | color.G << 8 | color.B;
        public ColorBgra NewAlpha(byte a) => FromBgra(B, G, R, a);

        public static implicit operator ColorBgra32(ColorBgra c) => new() { B = c.B, G = c.G, R = c.R, A = c.A };
        public static implicit operator ColorBgra(ColorBgra32 c) => FromBgra(c.B, c.G, c.R, c.A);
        public static explicit operator ColorRgba128Float(ColorBgra c) => new(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginSupportInfoAttribute(Type type) : Attribute
    {
        public Type Type => type;
        public string DisplayName { get; set; }
    }

    public interface IPluginSupportInfo
    {
        string DisplayName { get; }
        string Author { get; }
        string Copyright { get; }
        Version Version { get; }
    }

    // The services that the host hands to an effect.
    public sealed class ServiceProvider(params object[] services)
    {
        public T GetService<T>() => services.OfType<T>().FirstOrDefault();
    }
}

namespace PaintDotNet.Rendering
{
    public readonly record struct SizeInt32(int Width, int Height);

    public readonly record struct RectInt32(int X, int Y, int Width, int Height)
    {
        public int Left => X;
        public int Top => Y;
        public int Right => X + Width;
        public int Bottom => Y + Height;
    }

    public readonly record struct RectFloat(float X, float Y, float Width, float Height)
    {
        public RectInt32 Int32Bound
        {
            get
            {
                int left = (int)MathF.Floor(X), top = (int)MathF.Floor(Y);
                return new(left, top, (int)MathF.Ceiling(X + Width) - left, (int)MathF.Ceiling(Y + Height) - top);
            }
        }
    }

    public readonly record struct Vector2Float(float X, float Y);
    public readonly record struct Vector3Float(float X, float Y, float Z);
    public readonly record struct Vector4Float(float X, float Y, float Z, float W);

    public readonly record struct Vector2Double(double X, double Y)
    {
        public static explicit operator Vector2Float(Vector2Double v) => new((float)v.X, (float)v.Y);
    }

    public readonly record struct Vector3Double(double X, double Y, double Z)
    {
        public static explicit operator Vector3Float(Vector3Double v) => new((float)v.X, (float)v.Y, (float)v.Z);
    }

    // Five rows of four: the colour (RGBA) of a pixel is multiplied by the first four rows, and the fifth is added.
    public readonly struct Matrix5x4Float(params float[] values)
    {
        public override string ToString() => string.Join(" ", values);
    }
}

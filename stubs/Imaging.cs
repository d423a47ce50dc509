// A plain stand-in for Paint.NET's imaging API: bitmaps whose pixels are kept in memory.
using System.Runtime.InteropServices;
using PaintDotNet.Rendering;

namespace PaintDotNet.Imaging
{
    public struct ColorBgra32
    {
        public byte B, G, R, A;

        public static explicit operator ColorRgba128Float(ColorBgra32 c) => (ColorRgba128Float)(ColorBgra)c;
    }

    public struct ColorPbgra32
    {
        public byte B, G, R, A;
    }

    public readonly record struct ColorRgba128Float(float R, float G, float B, float A)
    {
        public static explicit operator Vector4Float(ColorRgba128Float c) => new(c.R, c.G, c.B, c.A);
    }

    public enum BitmapLockOptions { Read, ReadWrite }

    public interface IBitmapSource<T> : IDisposable
        where T : unmanaged
    {
        SizeInt32 Size { get; }
        void CopyPixels(RegionPtr<T> destination);
        IBitmapSource<T> CreateClipper(RectInt32 bounds);
    }

    public interface IBitmap<T> : IBitmapSource<T>
        where T : unmanaged
    {
        IBitmapLock<T> Lock(BitmapLockOptions options);
    }

    public interface IBitmapLock<T> : IDisposable
        where T : unmanaged
    {
        RegionPtr<T> AsRegionPtr();
    }

    public interface IImagingFactory
    {
        IBitmap<T> CreateBitmap<T>(SizeInt32 size) where T : unmanaged;
    }

    public sealed class ImagingFactory : IImagingFactory
    {
        public IBitmap<T> CreateBitmap<T>(SizeInt32 size) where T : unmanaged => new MemoryBitmap<T>(size);
    }

    public sealed class MemoryBitmap<T>(SizeInt32 size) : IBitmap<T>
        where T : unmanaged
    {
        private readonly T[] pixels = new T[size.Width * size.Height];
        private int locks;

        public SizeInt32 Size => size;

        // A bitmap that is locked can't be made into an image until each lock is disposed.
        public bool IsLocked => locks > 0;

        public IBitmapLock<T> Lock(BitmapLockOptions options)
        {
            locks++;
            return new BitmapLock(this);
        }

        public RegionPtr<T> AsRegionPtr() => new(pixels, size.Width, size.Height);

        public void CopyPixels(RegionPtr<T> destination) => Copy(0, 0, destination);

        public IBitmapSource<T> CreateClipper(RectInt32 bounds)
        {
            var clip = new MemoryBitmap<T>(new SizeInt32(bounds.Width, bounds.Height));
            Copy(bounds.X, bounds.Y, clip.AsRegionPtr());
            return clip;
        }

        private void Copy(int left, int top, RegionPtr<T> destination)
        {
            RegionPtr<T> source = AsRegionPtr();
            for (int y = 0; y < destination.Height; y++)
            {
                for (int x = 0; x < destination.Width; x++)
                {
                    destination[x, y] = source[left + x, top + y];
                }
            }
        }

        /// <summary>
        /// Dispose frees nothing here, so the pixels stay readable afterwards; Paint.NET's bitmaps
        /// release their pixel memory when disposed.
        /// </summary>
        public void Dispose()
        {
        }

        private sealed class BitmapLock(MemoryBitmap<T> bitmap) : IBitmapLock<T>
        {
            public RegionPtr<T> AsRegionPtr() => bitmap.AsRegionPtr();

            public void Dispose() => bitmap.locks--;
        }
    }

    // A region of pixels, row by row; [x, y] gives the pixel itself, to read or write.
    public readonly ref struct RegionPtr<T>
        where T : unmanaged
    {
        private readonly Span<T> pixels;

        public RegionPtr(Span<T> pixels, int width, int height)
        {
            this.pixels = pixels;
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        /// <summary>
        /// Rows lie end to end here, exactly Width apart. Paint.NET's RegionPtr carries a separate
        /// stride, so its rows may be padded.
        /// </summary>
        public ref T this[int x, int y] => ref pixels[y * Width + x];

        // The same memory seen as another kind of pixel of the same size.
        public RegionPtr<U> Cast<U>() where U : unmanaged => new(MemoryMarshal.Cast<T, U>(pixels), Width, Height);
    }
}

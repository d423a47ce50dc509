// A plain stand-in for Paint.NET's Direct2D renderer, which renders nothing: each image is a node of a graph
// that records its property values and inputs, for the host to read back and print.
using System.Runtime.CompilerServices;
using PaintDotNet.Imaging;
using PaintDotNet.Rendering;

namespace PaintDotNet.Direct2D1
{
    public interface IDeviceImage
    {
        RectFloat GetLocalBounds(IDeviceContext deviceContext);
    }

    public interface IDeviceContext
    {
        IDeviceImage CreateBufferedImage(IDeviceImage image);
        IDeviceImage CreateImageFromBitmap(IBitmap<ColorBgra32> bitmap);
        IBitmapSource<T> CreateBitmapSourceFromImage<T>(SizeInt32 size, IDeviceImage image) where T : unmanaged;
    }

    public sealed class DeviceContext : IDeviceContext
    {
        public IDeviceImage CreateBufferedImage(IDeviceImage image) => new BufferedImage(this, image);

        public IDeviceImage CreateImageFromBitmap(IBitmap<ColorBgra32> bitmap) =>
            ((MemoryBitmap<ColorBgra32>)bitmap).IsLocked ? throw new InvalidOperationException("the bitmap is locked") : new BitmapImage(bitmap);

        // No effect is applied: the pixels are those of the bitmap that the image's input 0 leads to.
        public IBitmapSource<T> CreateBitmapSourceFromImage<T>(SizeInt32 size, IDeviceImage image) where T : unmanaged
        {
            while (image is DeviceEffect effect)
            {
                image = effect.GetInput(0);
            }
            var copy = new MemoryBitmap<T>(size);
            ((BitmapImage)image).Bitmap.CopyPixels(copy.AsRegionPtr().Cast<ColorBgra32>());
            return copy;
        }
    }

    public abstract class DeviceImage : IDeviceImage
    {
        public abstract RectFloat GetLocalBounds(IDeviceContext deviceContext);

        public abstract string ToString(string indent);

        public override string ToString() => ToString("");
    }

    // An image that holds a copy of a bitmap's pixels.
    public sealed class BitmapImage : DeviceImage
    {
        public BitmapImage(IBitmapSource<ColorBgra32> bitmap)
        {
            Bitmap = new MemoryBitmap<ColorBgra32>(bitmap.Size);
            bitmap.CopyPixels(Bitmap.AsRegionPtr());
        }

        public MemoryBitmap<ColorBgra32> Bitmap { get; }

        public override RectFloat GetLocalBounds(IDeviceContext deviceContext) => new(0, 0, Bitmap.Size.Width, Bitmap.Size.Height);

        public override string ToString(string indent)
        {
            RegionPtr<ColorBgra32> pixels = Bitmap.AsRegionPtr();
            int partlyTransparent = 0;
            for (int y = 0; y < pixels.Height; y++)
            {
                for (int x = 0; x < pixels.Width; x++)
                {
                    partlyTransparent += pixels[x, y].A is > 0 and < 255 ? 1 : 0;
                }
            }
            return $"{indent}{GetType().Name} {pixels.Width}x{pixels.Height}, {partlyTransparent} pixels partly transparent";
        }
    }

    public abstract class DeviceEffect : DeviceImage
    {
        private readonly List<IDeviceImage> inputs;

        protected DeviceEffect(IDeviceContext deviceContext, int inputCount = 1) => inputs = [.. new IDeviceImage[inputCount]];

        public Dictionary<string, object> Values { get; } = [];

        public int InputCount
        {
            get => inputs.Count;
            // In this stub the input count can only grow; Direct2D's SetInputCount can also lower
            // it.
            set => inputs.AddRange(new IDeviceImage[value - inputs.Count]);
        }

        /// <summary>
        /// The invalidate flag is ignored in this stub; in Direct2D, setting an input with
        /// invalidate true marks that part of the effect graph for re-rendering.
        /// </summary>
        public void SetInput(int index, IDeviceImage input, bool invalidate = true) => inputs[index] = input;

        public IDeviceImage GetInput(int index) => inputs[index];

        /// <summary>
        /// Bounds here are always those of input 0, whatever the effect does. In Direct2D each
        /// effect reports its own output bounds, so a blur or shadow can reach past its input, and
        /// a flood, which has no inputs, is infinite.
        /// </summary>
        public override RectFloat GetLocalBounds(IDeviceContext deviceContext) => inputs[0].GetLocalBounds(deviceContext);

        public override string ToString(string indent) => indent + GetType().Name
            + string.Concat(Values.Select(value => $" {value.Key}={value.Value}"))
            + string.Concat(inputs.Select(input => "\n" + ((DeviceImage)input)?.ToString(indent + "  ")));
    }

    public sealed class BufferedImage : DeviceEffect
    {
        public BufferedImage(IDeviceContext deviceContext, IDeviceImage input) : base(deviceContext) => SetInput(0, input);
    }

    // The typed members of an effect's Properties: each records its value, or sets an input, on the effect.
    public class EffectPropertyAccessor(DeviceEffect effect)
    {
        protected EffectPropertyValue<T> Value<T>([CallerMemberName] string name = null) => new(effect, name);

        protected EffectInput InputAt(int index) => new(effect, index);

        protected DeviceEffect Effect => effect;
    }

    public readonly struct EffectPropertyValue<T>(DeviceEffect effect, string name)
    {
        public void SetValue(T value) => effect.Values[name] = value;
    }

    public readonly struct EffectInput(DeviceEffect effect, int index)
    {
        public void Set(IDeviceImage image, bool invalidate) => effect.SetInput(index, image, invalidate);
    }

    public enum BufferPrecision { UInt8Normalized, Float32 }
}

namespace PaintDotNet.Direct2D1.Effects
{
    public enum PdnMotionBlurAlphaMode { ShiftWrap }

    public enum InputSwizzleAlphaMode { Unpremultiply }

    public enum ChannelSelector { A }

    public enum GaussianBlurOptimization2 { Quality }

    public enum MixMode { Normal }

    public enum MixAlphaMode { Straight }

    public enum PdnDistortionEdgeMode { Smear }

    public static class StandardDeviation
    {
        // A Gaussian is all but nothing beyond three standard deviations.
        public static float FromRadius(float radius) => radius / 3;
    }

    public sealed class PdnDropShadowEffect(IDeviceContext deviceContext) : DeviceEffect(deviceContext)
    {
        public Accessor Properties => new(this);

        public sealed class Accessor(DeviceEffect effect) : EffectPropertyAccessor(effect)
        {
            public EffectPropertyValue<float> Angle => Value<float>();
            public EffectPropertyValue<float> BlurRadius => Value<float>();
            public EffectPropertyValue<float> Distance => Value<float>();
            public EffectPropertyValue<ColorRgba128Float> Color => Value<ColorRgba128Float>();
            public EffectPropertyValue<bool> ShadowOnly => Value<bool>();
        }
    }

    public sealed class PdnMotionBlurEffect(IDeviceContext deviceContext) : DeviceEffect(deviceContext)
    {
        public Accessor Properties => new(this);

        public sealed class Accessor(DeviceEffect effect) : EffectPropertyAccessor(effect)
        {
            public EffectPropertyValue<float> Angle => Value<float>();
            public EffectPropertyValue<bool> Centered => Value<bool>();
            public EffectPropertyValue<PdnMotionBlurAlphaMode> AlphaMode => Value<PdnMotionBlurAlphaMode>();
            public EffectPropertyValue<float> Distance => Value<float>();
        }
    }

    public sealed class PdnRotateZoomEffect(IDeviceContext deviceContext) : DeviceEffect(deviceContext)
    {
        public Accessor Properties => new(this);

        public sealed class Accessor(DeviceEffect effect) : EffectPropertyAccessor(effect)
        {
            public EffectPropertyValue<Vector3Float> Roll => Value<Vector3Float>();
            public EffectPropertyValue<Vector2Float> Offset => Value<Vector2Float>();
            public EffectPropertyValue<PdnDistortionEdgeMode> EdgeMode => Value<PdnDistortionEdgeMode>();
            public EffectPropertyValue<float> Zoom => Value<float>();
            public EffectPropertyValue<int> Quality => Value<int>();
        }
    }

    public sealed class ColorMatrixEffect(IDeviceContext deviceContext) : DeviceEffect(deviceContext)
    {
        public Accessor Properties => new(this);

        public sealed class Accessor(DeviceEffect effect) : EffectPropertyAccessor(effect)
        {
            public EffectInput Input => InputAt(0);
            public EffectPropertyValue<Matrix5x4Float> ColorMatrix => Value<Matrix5x4Float>();
        }
    }

    public sealed class PremultiplyEffect(IDeviceContext deviceContext) : DeviceEffect(deviceContext)
    {
        public Accessor Properties => new(this);

        public sealed class Accessor(DeviceEffect effect) : EffectPropertyAccessor(effect)
        {
            public EffectInput Input => InputAt(0);
        }
    }

    public sealed class UnPremultiplyEffect(IDeviceContext deviceContext) : DeviceEffect(deviceContext)
    {
        public PremultiplyEffect.Accessor Properties => new(this);
    }

    public sealed class PrecisionEffect : DeviceEffect
    {
        public PrecisionEffect(IDeviceContext deviceContext, IDeviceImage input, BufferPrecision precision) : base(deviceContext)
        {
            SetInput(0, input);
            Values["Precision"] = precision;
        }
    }

    public sealed class FloodEffect(IDeviceContext deviceContext) : DeviceEffect(deviceContext, 0)
    {
        public Accessor Properties => new(this);

        public sealed class Accessor(DeviceEffect effect) : EffectPropertyAccessor(effect)
        {
            public EffectPropertyValue<Vector4Float> Color => Value<Vector4Float>();
        }
    }

    public sealed class InputSwizzleEffect(IDeviceContext deviceContext) : DeviceEffect(deviceContext)
    {
        public Accessor Properties => new(this);

        public sealed class Accessor(DeviceEffect effect) : EffectPropertyAccessor(effect)
        {
            public EffectPropertyValue<InputSwizzleAlphaMode> AlphaMode => Value<InputSwizzleAlphaMode>();
            public EffectPropertyValue<int> RedInputIndex => Value<int>();
            public EffectPropertyValue<int> GreenInputIndex => Value<int>();
            public EffectPropertyValue<int> BlueInputIndex => Value<int>();
            public EffectPropertyValue<int> AlphaInputIndex => Value<int>();
            public EffectPropertyValue<ChannelSelector> AlphaInputChannel => Value<ChannelSelector>();
        }
    }

    public sealed class InputSelectorEffect(IDeviceContext deviceContext) : DeviceEffect(deviceContext)
    {
        public Accessor Properties => new(this);

        public sealed class Accessor(DeviceEffect effect) : EffectPropertyAccessor(effect)
        {
            public EffectInput[] Inputs => [.. Enumerable.Range(0, Effect.InputCount).Select(InputAt)];
            public EffectPropertyValue<int> Index => Value<int>();
        }
    }

    public sealed class GaussianBlurEffect2(IDeviceContext deviceContext) : DeviceEffect(deviceContext)
    {
        public Accessor Properties => new(this);

        public sealed class Accessor(DeviceEffect effect) : EffectPropertyAccessor(effect)
        {
            public EffectPropertyValue<float> StandardDeviation => Value<float>();
            public EffectPropertyValue<GaussianBlurOptimization2> Optimization => Value<GaussianBlurOptimization2>();
        }
    }

    public sealed class MixEffect(IDeviceContext deviceContext) : DeviceEffect(deviceContext, 2)
    {
        public Accessor Properties => new(this);

        public sealed class Accessor(DeviceEffect effect) : EffectPropertyAccessor(effect)
        {
            public EffectPropertyValue<MixMode> Mode => Value<MixMode>();
            public EffectPropertyValue<MixAlphaMode> AlphaMode => Value<MixAlphaMode>();
            public EffectInput Destination => InputAt(0);
            public EffectInput Source => InputAt(1);
        }
    }
}

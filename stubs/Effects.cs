// A plain stand-in for Paint.NET's effect API: the base class of a GPU effect plug-in, with the few public
// calls that the host makes (environment, settings, dialog, render), and what the host hands to the effect.
using PaintDotNet.Direct2D1;
using PaintDotNet.Imaging;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;

namespace PaintDotNet.Effects
{
    public static class SubmenuNames
    {
        public const string Object = "Object";
    }

    public sealed record EffectSelection(RectInt32 RenderBounds);

    public sealed record EffectDocument(SizeInt32 Size);

    // What the effect sees of the document: its source layer, selection and size.
    public sealed class EffectEnvironment(IBitmap<ColorBgra32> sourceLayer, RectInt32 selection, SizeInt32 documentSize)
    {
        public EffectSelection Selection { get; } = new(selection);
        public EffectDocument Document { get; } = new(documentSize);
        public IDeviceImage SourceImage { get; } = new BitmapImage(sourceLayer);

        public IBitmapSource<ColorBgra32> GetSourceBitmapBgra32() => sourceLayer;
    }

    public class PropertyBasedEffectConfigToken(PropertyCollection properties)
    {
        public Property GetProperty(object name) => properties[name];
    }
}

namespace PaintDotNet.Effects.Gpu
{
    public enum GpuEffectAlphaMode { Premultiplied }

    public enum GpuEffectColorContext { WorkingSpaceLinear }

    public interface IGpuImageEffectRenderInfo
    {
        GpuEffectAlphaMode InputAlphaMode { get; set; }
        GpuEffectAlphaMode OutputAlphaMode { get; set; }
        GpuEffectColorContext ColorContext { get; set; }
    }

    public sealed class GpuImageEffectOptions
    {
        public bool IsConfigurable { get; init; }
    }

    public abstract class PropertyBasedGpuImageEffect(string name, System.Drawing.Image image, string subMenuName, GpuImageEffectOptions options)
    {
        public string Name => name;
        public System.Drawing.Image Image => image;
        public string SubMenuName => subMenuName;
        public GpuImageEffectOptions Options => options;

        protected EffectEnvironment Environment { get; private set; }
        protected ServiceProvider Services { get; private set; }

        // The host's calls, in the order it makes them.
        public void SetEnvironment(EffectEnvironment environment, ServiceProvider services)
        {
            Environment = environment;
            Services = services;
        }

        public PropertyCollection CreatePropertyCollection() => OnCreatePropertyCollection();

        public ControlInfo CreateConfigUI(PropertyCollection props) => OnCreateConfigUI(props);

        public PropertyCollection CreateWindowProperties()
        {
            var props = new PropertyCollection([
                new StringProperty(ControlInfoPropertyNames.WindowTitle, name),
                new Property<double>(ControlInfoPropertyNames.WindowWidthScale, 1),
                StaticListChoiceProperty.CreateForEnum(ControlInfoPropertyNames.WindowHelpContentType, WindowHelpContentType.None, false),
                new StringProperty(ControlInfoPropertyNames.WindowHelpContent, ""),
            ]);
            OnCustomizeConfigUIWindowProperties(props);
            return props;
        }

        public IDeviceImage Render(PropertyBasedEffectConfigToken token)
        {
            // Unlike Paint.NET, which draws the effect's output into the destination layer, this
            // stub returns the image from OnCreateOutput undrawn. It also calls
            // OnInitializeRenderInfo and OnSetToken again on every call.
            OnInitializeRenderInfo(new RenderInfo());
            OnSetToken(token);
            return OnCreateOutput(new DeviceContext());
        }

        protected abstract PropertyCollection OnCreatePropertyCollection();

        protected abstract ControlInfo OnCreateConfigUI(PropertyCollection props);

        protected virtual void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
        }

        protected virtual void OnInitializeRenderInfo(IGpuImageEffectRenderInfo renderInfo)
        {
        }

        protected virtual void OnSetToken(PropertyBasedEffectConfigToken newToken)
        {
        }

        protected abstract IDeviceImage OnCreateOutput(IDeviceContext deviceContext);

        private sealed class RenderInfo : IGpuImageEffectRenderInfo
        {
            public GpuEffectAlphaMode InputAlphaMode { get; set; }
            public GpuEffectAlphaMode OutputAlphaMode { get; set; }
            public GpuEffectColorContext ColorContext { get; set; }
        }
    }
}

/*
 * Builds the plug-in's effect on a 24×24 layer holding a red stair-shaped figure, sets its
 * properties as the host's dialog would, and checks the menu entry, the dialog tree and the graph
 * that Render returns. Open sets the environment and makes the property collection. Render selects
 * a tab through the TabContainer state, applies the other settings, then renders. Input walks a
 * path of input indices down that graph. Rendering yields nodes with recorded values rather than
 * pixels, so most checks compare the printed graph: each node lists its values in the order they
 * were set, with its inputs indented beneath. One test reads the pixels of the anti-aliased mask
 * bitmap found in the graph.
 */
using System.Reflection;
using DropShadowPlusEffect;
using PaintDotNet;
using PaintDotNet.Direct2D1;
using PaintDotNet.Direct2D1.Effects;
using PaintDotNet.Effects;
using PaintDotNet.Effects.Gpu;
using PaintDotNet.Imaging;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;
using Xunit;
using AAOptions = DropShadowPlusEffect.DropShadowPlusEffectPlugin.AAOptions;
using PropertyNames = DropShadowPlusEffect.DropShadowPlusEffectPlugin.PropertyNames;

namespace DropShadowPlus.Tests;

// Each test joins the plug-in as the host does: it creates the effect, sets its environment,
// makes its settings and dialog, and renders.
public class DropShadowPlusTests
{
    /// <summary>
    /// The layer and the selection are both Size by Size. The shape keeps at least two transparent
    /// pixels on every side, so the edge columns stay clear.
    /// </summary>
    private const int Size = 24;

    // A shape with hard edges: a straight left side, and a right side that steps out one pixel every four rows, then back in.
    private static MemoryBitmap<ColorBgra32> StairShape()
    {
        var layer = new MemoryBitmap<ColorBgra32>(new SizeInt32(Size, Size));
        RegionPtr<ColorBgra32> pixels = layer.AsRegionPtr();
        for (int y = 2; y < 22; y++)
        {
            // The right edge is 5 plus a quarter of the distance to the nearer end row, rounded
            // down. Rows 2–5 and 18–21 fill x 2–4, rows 6–9 and 14–17 reach x 5, and rows 10–13
            // reach x 6. For example, y = 13 gives min(11, 8) / 4 = 2, so x runs to 6.
            for (int x = 2; x < 5 + Math.Min(y - 2, 21 - y) / 4; x++)
            {
                // Red 200 at full alpha. Every pixel is either fully opaque or fully transparent,
                // which is why the layer's BitmapImage nodes print 0 partly transparent pixels.
                pixels[x, y] = ColorBgra.FromBgra(0, 0, 200, 255);
            }
        }
        return layer;
    }

    /// <summary>
    /// Follows the host's order: the environment comes first, with the whole layer selected and an
    /// ImagingFactory as the only service. The property collection is made after that and left at
    /// its defaults.
    /// </summary>
    private static PropertyBasedGpuImageEffect Open(out PropertyCollection props)
    {
        var effect = new DropShadowPlusEffectPlugin();
        MemoryBitmap<ColorBgra32> layer = StairShape();
        effect.SetEnvironment(new EffectEnvironment(layer, new RectInt32(0, 0, Size, Size), layer.Size), new ServiceProvider(new ImagingFactory()));
        props = effect.CreatePropertyCollection();
        return effect;
    }

    /// <summary>
    /// tab is the index given to the TabContainer state: 0 is Drop Shadow, 1 Long Shadow and 2 3D
    /// Shadow, as the Dialog test lists them, while 3 matches no tab. Each setting passes the
    /// property's own checks, so a value out of range throws here.
    /// </summary>
    private static DeviceEffect Render(int tab, params (PropertyNames Name, object Value)[] settings)
    {
        PropertyBasedGpuImageEffect effect = Open(out PropertyCollection props);
        props[PropertyNames.TabContainer].Value = new TabContainerState(tab);
        foreach ((PropertyNames name, object value) in settings)
        {
            props[name].Value = value;
        }
        // The cast holds for every tab tested; even tab 3 yields a BufferedImage, which derives
        // from DeviceEffect.
        return (DeviceEffect)effect.Render(new PropertyBasedEffectConfigToken(props));
    }

    /// <summary>
    /// Follows the indices in order: Input(x, 0, 0, 1) is x.GetInput(0).GetInput(0).GetInput(1),
    /// and an empty path returns image itself. Each step casts to DeviceEffect, so a path that
    /// passes through a BitmapImage throws.
    /// </summary>
    private static DeviceEffect Input(IDeviceImage image, params int[] path) =>
        (DeviceEffect)path.Aggregate(image, (node, index) => ((DeviceEffect)node).GetInput(index));

    [Fact]
    public void MenuEntry()
    {
        // Found as the host finds it: Single fails unless exactly one type in the plug-in's
        // assembly derives from PropertyBasedGpuImageEffect.
        Type type = typeof(DropShadowPlusEffectPlugin).Assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(PropertyBasedGpuImageEffect)));
        var effect = (PropertyBasedGpuImageEffect)Activator.CreateInstance(type);
        // The support info is a separate class, named by the attribute's Type and created through
        // its parameterless constructor.
        var info = (IPluginSupportInfo)Activator.CreateInstance(type.GetCustomAttribute<PluginSupportInfoAttribute>().Type);

        Assert.Equal(("Drop Shadow+", "Object", 16, true), (effect.Name, effect.SubMenuName, effect.Image.Width, effect.Options.IsConfigurable));
        Assert.Equal(("Drop Shadow+", "ElvoZa", "Copyright ©2024 by ElvoZa", new Version(1, 0)), (info.DisplayName, info.Author, info.Copyright, info.Version));
    }

    [Fact]
    public void Dialog()
    {
        PropertyBasedGpuImageEffect effect = Open(out PropertyCollection props);
        ControlInfo dialog = effect.CreateConfigUI(props);
        PropertyCollection window = effect.CreateWindowProperties();

        // Tabs and controls must come in exactly this order. Properties such as Angle, Strength
        // and OnlyShadow have a control on each tab that lists them.
        Assert.Equal(
            [
                "Drop Shadow: Distance Angle Strength Color OnlyShadow Comment",
                "Long Shadow: ModernDistance Angle Strength Color AA OnlyShadow",
                "3D Shadow: Distance Strength Tilt Location Zoom OnlyShadow",
            ],
            dialog.Children.Cast<TabPageControlInfo>().Select(tab => $"{tab.Text}: {string.Join(" ", tab.Children.Cast<PropertyControlInfo>().Select(c => c.Property.Name))}"));
        // FindControlForPropertyName searches depth first and returns the first match, so a
        // property that appears on several tabs resolves to the earliest tab's control. AA appears
        // only on Long Shadow.
        PropertyControlInfo aa = dialog.FindControlForPropertyName(PropertyNames.AA);
        Assert.Equal(["Blurred", "Anti-Aliased", "Aliased"], aa.ValueDisplayNames.Values);
        Assert.Equal("Shadow edges: ", aa.ControlProperties[ControlInfoPropertyNames.Description]);
        Assert.Equal(PropertyControlType.AngleChooser, dialog.FindControlForPropertyName(PropertyNames.Angle).ControlType);
        Assert.Equal(PropertyControlType.RollBallAndSliders, dialog.FindControlForPropertyName(PropertyNames.Tilt).ControlType);
        // This is the Drop Shadow tab's Angle control, the first of the two.
        Assert.Equal("Light Angle", dialog.FindControlForPropertyName(PropertyNames.Angle).ControlProperties[ControlInfoPropertyNames.DisplayName]);
        Assert.Equal(
            ("ElvoZa's Drop Shadow+ v1.0", 1.1, WindowHelpContentType.PlainText),
            (window[ControlInfoPropertyNames.WindowTitle].Value, window[ControlInfoPropertyNames.WindowWidthScale].Value, window[ControlInfoPropertyNames.WindowHelpContentType].Value));

        // These are the defaults before any change. Color 0 is black as an RGB int, and tab 0 is
        // Drop Shadow.
        Assert.Equal((4, -45.0, 0.75, 0, AAOptions.Blurred, 0), (props[PropertyNames.Distance].Value, props[PropertyNames.Angle].Value,
            props[PropertyNames.Strength].Value, props[PropertyNames.Color].Value, props[PropertyNames.AA].Value, ((TabContainerState)props[PropertyNames.TabContainer].Value).SelectedTabIndex));
        // An out-of-range value throws ArgumentException instead of being clamped; 500 is beyond
        // Distance's range, and a Location Y of 2 beyond Location's.
        Assert.Throws<ArgumentException>(() => props[PropertyNames.Distance].Value = 500);
        Assert.Throws<ArgumentException>(() => props[PropertyNames.Location].Value = new Vector2Double(0, 2));
    }

    [Fact]
    public void DropShadow()
    {
        DeviceEffect output = Render(0, (PropertyNames.Distance, 10), (PropertyNames.Angle, 30.0), (PropertyNames.Strength, 0.5),
            (PropertyNames.Color, 0x336699), (PropertyNames.OnlyShadow, true));

        // Strength 0.5 gives alpha 127 of 255 (0.49803922). The colour 0x336699 splits into 51,
        // 102 and 153, which divided by 255 give 0.2, 0.4 and 0.6. BlurRadius follows Distance,
        // both 10, and the layer reaches the shadow only through a BufferedImage.
        Assert.Equal("""
            PdnDropShadowEffect Angle=30 BlurRadius=10 Distance=10 Color=ColorRgba128Float { R = 0.2, G = 0.4, B = 0.6, A = 0.49803922 } ShadowOnly=True
              BufferedImage
                BitmapImage 24x24, 0 pixels partly transparent
            """, output.ToString());
    }

    [Fact]
    public void LongShadow()
    {
        DeviceEffect output = Render(1, (PropertyNames.ModernDistance, 200), (PropertyNames.Angle, 30.0), (PropertyNames.Strength, 0.5),
            (PropertyNames.Color, 0x336699), (PropertyNames.AA, AAOptions.Aliased));

        string graph = output.ToString();
        // With OnlyShadow off, the top node is a Mix whose Destination (input 0) is the
        // InputSelector. Aliased gives it Index 0.
        Assert.StartsWith("MixEffect Mode=Normal AlphaMode=Straight\n  InputSelectorEffect Index=0\n    PremultiplyEffect\n", graph);
        // The flood carries the colour at full alpha (W = 1). Strength appears instead as the 0.5
        // that the colour matrix multiplies alpha by, while R, G and B pass unchanged and the
        // fifth row adds nothing.
        Assert.Contains("FloodEffect Color=Vector4Float { X = 0.2, Y = 0.4, Z = 0.6, W = 1 }", graph);
        Assert.Contains("ColorMatrixEffect ColorMatrix=1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 0.5 0 0 0 0", graph);
        // ModernDistance 200 becomes the motion blur's length, along the same 30° Angle.
        Assert.Contains("PdnMotionBlurEffect Angle=30 Centered=False AlphaMode=ShiftWrap Distance=200", graph);
        Assert.Contains("PdnDropShadowEffect Angle=30 BlurRadius=0 Distance=1.5 Color=ColorRgba128Float { R = 0, G = 0, B = 0, A = 1 } ShadowOnly=True", graph);
    }

    [Fact]
    public void ThreeDShadow()
    {
        DeviceEffect output = Render(2, (PropertyNames.Distance, 6), (PropertyNames.Strength, 0.5), (PropertyNames.Tilt, new Vector3Double(10, -80, 45)),
            (PropertyNames.Location, new Vector2Double(0.5, -0.25)), (PropertyNames.Zoom, 1.5));

        // Angle is not set here and keeps its -45 default, and Color keeps black; Strength 0.5
        // again gives alpha 127/255. Tilt passes to Roll and Location to Offset as floats.
        // EdgeMode Smear and Quality 2 come from no setting.
        Assert.Equal("""
            MixEffect Mode=Normal AlphaMode=Straight
              PdnRotateZoomEffect Roll=Vector3Float { X = 10, Y = -80, Z = 45 } Offset=Vector2Float { X = 0.5, Y = -0.25 } EdgeMode=Smear Zoom=1.5 Quality=2
                PdnDropShadowEffect Angle=-45 BlurRadius=6 Distance=6 Color=ColorRgba128Float { R = 0, G = 0, B = 0, A = 0.49803922 } ShadowOnly=True
                  BitmapImage 24x24, 0 pixels partly transparent
              BufferedImage
                BitmapImage 24x24, 0 pixels partly transparent
            """, output.ToString());
        // Tab 3 matches none of the three tabs and renders the layer alone, with no shadow.
        Assert.Equal("BufferedImage", Render(3).GetType().Name);
    }

    // Blurred: the blurred AA mask; Anti-Aliased: the AA mask; Aliased: the hard mask, without AA.
    [Theory]
    [InlineData(AAOptions.Blurred, 1, typeof(BitmapImage))]
    [InlineData(AAOptions.AntiAliased, 0, typeof(BitmapImage))]
    [InlineData(AAOptions.Aliased, 0, typeof(PrecisionEffect))]
    public void ShadowEdgesPickTheMask(AAOptions option, int selected, Type mask)
    {
        // With OnlyShadow on, the Long Shadow output is the InputSelector itself, so its inputs
        // can be reached directly.
        DeviceEffect selector = Render(1, (PropertyNames.AA, option), (PropertyNames.OnlyShadow, true));

        // Only Blurred gives Index 1, which picks input 1, the Gaussian blur; the other two
        // options select input 0.
        Assert.Equal(selected, selector.Values["Index"]);
        Assert.IsType<GaussianBlurEffect2>(selector.GetInput(1));
        // Down path 0, 0, 1 sits the mask: a BitmapImage of computed pixels for Blurred and
        // Anti-Aliased, and a PrecisionEffect node for Aliased.
        Assert.IsType(mask, Input(selector, 0, 0, 1).GetInput(0));
    }

    [Theory]
    [InlineData(1, typeof(InputSelectorEffect))]
    [InlineData(2, typeof(PdnRotateZoomEffect))]
    public void OnlyShadowLeavesTheLayerOut(int tab, Type shadow)
    {
        // With OnlyShadow on, the shadow branch is the whole output.
        Assert.IsType(shadow, Render(tab, (PropertyNames.OnlyShadow, true)));

        DeviceEffect mixed = Render(tab);
        Assert.IsType<MixEffect>(mixed);
        // With it off, the shadow becomes the Mix's Destination (input 0) and the buffered layer
        // its Source (input 1).
        Assert.IsType(shadow, mixed.GetInput(0));
        Assert.IsType<BufferedImage>(mixed.GetInput(1));
    }

    [Fact]
    public void AntiAliasingSoftensTheStairSteps()
    {
        DeviceEffect output = Render(1, (PropertyNames.AA, AAOptions.AntiAliased), (PropertyNames.OnlyShadow, true));
        // This is the same path as in ShadowEdgesPickTheMask; for Anti-Aliased its input 0 is the
        // mask bitmap, whose pixels are read directly.
        RegionPtr<ColorBgra32> mask = ((BitmapImage)Input(output, 0, 0, 1).GetInput(0)).Bitmap.AsRegionPtr();

        // Across a step, alpha ramps from the transparent pixels beside the shape to the opaque ones of the step,
        // and falls away from it: upwards above the step out at (5, 6), downwards below the step in at (6, 13).
        byte[] stepOut = [mask[5, 3].A, mask[5, 4].A, mask[5, 5].A, mask[5, 6].A, mask[5, 7].A];
        byte[] stepIn = [mask[6, 16].A, mask[6, 15].A, mask[6, 14].A, mask[6, 13].A, mask[6, 12].A, mask[6, 11].A];
        foreach (byte[] ramp in new[] { stepOut, stepIn })
        {
            // The ends hold: the first pixel keeps 0 and the last keeps 255.
            Assert.Equal((0, 255), (ramp[0], ramp[^1]));
            // Order().Distinct() equals the ramp only if the ramp rises strictly. So even a step
            // pixel inside the shape must be partly transparent: (5, 6) lies in the shape yet
            // stays below (5, 7).
            Assert.Equal(ramp.Order().Distinct(), ramp);
        }
        // Inside the shape and away from it, pixels stay as they were.
        Assert.Equal(255, mask[4, 12].A);
        // Column 0 lies left of the shape's straight side at x = 2, and column 12 lies well right
        // of its widest rows at x = 6, so neither gains alpha on any row.
        for (int y = 0; y < Size; y++)
        {
            Assert.Equal(0, mask[0, y].A);
            Assert.Equal(0, mask[12, y].A);
        }
    }
}

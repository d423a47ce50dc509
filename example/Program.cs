// Does Paint.NET's part for Drop Shadow+, and no more: lists the effect in its menu, shows its dialog, reads
// INPUT.png as the source layer, applies each Name=value setting, renders, and prints the output graph.
// usage: dotnet run --project example -- INPUT.png [Name=value ...]
using System.Globalization;
using System.Reflection;
using DropShadowPlusEffect;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.Effects.Gpu;
using PaintDotNet.Imaging;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;
using PropertyNames = DropShadowPlusEffect.DropShadowPlusEffectPlugin.PropertyNames;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- INPUT.png [Name=value ...]");
    return 2;
}

// The menu entry: the host finds the effect class in the plug-in's assembly and creates it.
Type type = typeof(DropShadowPlusEffectPlugin).Assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(PropertyBasedGpuImageEffect)));
var effect = (PropertyBasedGpuImageEffect)Activator.CreateInstance(type);
var info = (IPluginSupportInfo)Activator.CreateInstance(type.GetCustomAttribute<PluginSupportInfoAttribute>().Type);
Console.WriteLine($"Effects > {effect.SubMenuName} > {effect.Name} (icon {effect.Image.Width}x{effect.Image.Height})");
Console.WriteLine($"  {info.DisplayName} {info.Version} by {info.Author}, {info.Copyright}");

// The source layer is INPUT.png, the document is its size and the selection is all of it.
using var png = new System.Drawing.Bitmap(args[0]);
var layer = new MemoryBitmap<ColorBgra32>(new SizeInt32(png.Width, png.Height));
RegionPtr<ColorBgra32> pixels = layer.AsRegionPtr();
for (int y = 0; y < png.Height; y++)
{
    for (int x = 0; x < png.Width; x++)
    {
        System.Drawing.Color c = png.GetPixel(x, y);
        pixels[x, y] = ColorBgra.FromBgra(c.B, c.G, c.R, c.A);
    }
}
effect.SetEnvironment(new EffectEnvironment(layer, new RectInt32(0, 0, png.Width, png.Height), layer.Size), new ServiceProvider(new ImagingFactory()));

// The dialog.
PropertyCollection props = effect.CreatePropertyCollection();
ControlInfo dialog = effect.CreateConfigUI(props);
Console.WriteLine($"Dialog \"{effect.CreateWindowProperties()[ControlInfoPropertyNames.WindowTitle].Value}\"");
foreach (TabPageControlInfo tab in dialog.Children.Cast<TabPageControlInfo>())
{
    Console.WriteLine($"  {tab.Text}");
    foreach (PropertyControlInfo control in tab.Children.Cast<PropertyControlInfo>())
    {
        string Text(ControlInfoPropertyNames name) => control.ControlProperties.GetValueOrDefault(name)?.ToString().Trim();
        string choices = string.Join(", ", control.ValueDisplayNames.Values);
        Console.WriteLine($"    {control.Property.Name}: {control.ControlType} \"{Text(ControlInfoPropertyNames.DisplayName)}\" {Text(ControlInfoPropertyNames.Description)} {choices}");
    }
}

// The settings, as the user sets them in the dialog; Tab picks the tab.
foreach (string setting in args.Skip(1))
{
    string[] parts = setting.Split('=', 2);
    string name = parts[0] == "Tab" ? nameof(PropertyNames.TabContainer) : parts[0];
    try
    {
        Property property = Enum.GetNames<PropertyNames>().Contains(name) ? props[Enum.Parse<PropertyNames>(name)] : throw new ArgumentException($"there is no setting {name}");
        property.Value = Parse(property, parts[^1]);
    }
    catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or IndexOutOfRangeException)
    {
        Console.Error.WriteLine($"error: {setting}: {e.Message}");
        return 1;
    }
}

Console.WriteLine(effect.Render(new PropertyBasedEffectConfigToken(props)));
return 0;

static object Parse(Property property, string text)
{
    double Number(int index) => double.Parse(text.Split(',')[index], CultureInfo.InvariantCulture);
    return property switch
    {
        TabContainerStateProperty => new TabContainerState(int.Parse(text)),
        StaticListChoiceProperty list => Array.Find(list.ValueChoices, choice => choice.ToString() == text) ?? text,
        Int32Property when property.Name.Equals(PropertyNames.Color) => int.Parse(text.TrimStart('#'), NumberStyles.HexNumber),
        Int32Property => int.Parse(text),
        DoubleProperty => Number(0),
        BooleanProperty => bool.Parse(text),
        DoubleVectorProperty => new Vector2Double(Number(0), Number(1)),
        DoubleVector3Property => new Vector3Double(Number(0), Number(1), Number(2)),
        _ => text,
    };
}

/*
 * A Paint.NET GPU effect that draws a shadow behind the layer's content in one of three modes: a
 * classic drop shadow, a long cast shadow, or a tilted 3D shadow, chosen by whichever dialog tab
 * is selected. OnCreatePropertyCollection declares the settings and OnCreateConfigUI lays them out
 * across three tabs, some of which share the same controls. OnSetToken copies the current values
 * into fields, and OnCreateOutput reads only those fields to build a Direct2D effect graph. The
 * long-shadow mode renders an intermediate mask to CPU bitmaps, smooths its stair-stepped edges in
 * AA, and sends the result back to the GPU for colouring and compositing.
 */
using PaintDotNet;
using PaintDotNet.Direct2D1;
using PaintDotNet.Direct2D1.Effects;
using PaintDotNet.Effects;
using PaintDotNet.Effects.Gpu;
using PaintDotNet.Imaging;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;
using System.Collections.Generic;
using System.Drawing;



namespace DropShadowPlusEffect
{
    /// <summary>
    /// Supplies the metadata the host shows for the plugin; the display name is read from the
    /// effect class so both report the same string.
    /// </summary>
    public class DropShadowPlusSupportInfo : IPluginSupportInfo
    {
        public string DisplayName => DropShadowPlusEffectPlugin.StaticName;
        public string Author => "ElvoZa";
        public string Copyright => "Copyright ©2024 by ElvoZa";
        public Version Version => new Version(1, 0);
    }

    /// <summary>
    /// The attribute ties the effect to its support-info type. The static members below feed the
    /// base constructor with the name, an icon loaded from an embedded resource, and the Object
    /// submenu.
    /// </summary>
    [PluginSupportInfo(typeof(DropShadowPlusSupportInfo), DisplayName = "Drop Shadow+")]
    public class DropShadowPlusEffectPlugin : PropertyBasedGpuImageEffect
    {
        public static string StaticName => "Drop Shadow+";
        /// <summary>
        /// Loads the icon from a manifest resource named DropShadowPlus.png, resolved against this
        /// type's namespace; a new Bitmap is created on every access.
        /// </summary>
        public static Image StaticIcon => new Bitmap(typeof(DropShadowPlusEffectPlugin), "DropShadowPlus.png");
        public static string SubmenuName => SubmenuNames.Object;
        /// <summary>
        /// These fields are written by OnSetToken and read by OnCreateOutput, so they always hold
        /// the last token applied rather than live dialog state.
        /// </summary>
        private int distance;
        private double angle;
        private double strength;
        private ColorBgra32 color;
        private bool onlyShadow;
        private int modernDistance;
        private Vector3Double tilt;
        private Vector2Double location;
        private double zoom;
        /// <summary>
        /// Holds the ordinal of AAOptions (0 Blurred, 1 AntiAliased, 2 Aliased); OnCreateOutput
        /// compares it with &gt;=, so the enum order carries meaning.
        /// </summary>
        private byte aa;
        private string comment;
        /// <summary>
        /// Index of the selected tab, which selects the render mode: 0 drop shadow, 1 long shadow,
        /// 2 3D shadow; any other value returns the source unchanged.
        /// </summary>
        private int tabShowing;
        /// <summary>
        /// Keeps the rotate-zoom node built for the 3D mode after OnCreateOutput returns; it is
        /// replaced on each 3D render.
        /// </summary>
        private PdnRotateZoomEffect rzEffect;

        /// <summary>
        /// IsConfigurable makes the host open the dialog built by OnCreateConfigUI.
        /// </summary>
        public DropShadowPlusEffectPlugin()
            : base(StaticName, StaticIcon, SubmenuName, new GpuImageEffectOptions() { IsConfigurable = true })
        {
        }

        /// <summary>
        /// Each name keys one property in the collection, the dialog and the token; a new setting
        /// needs an entry here, in OnCreatePropertyCollection and in OnSetToken.
        /// </summary>
        public enum PropertyNames
        {
            Distance,
            Angle,
            Strength,
            Color,
            OnlyShadow,
            ModernDistance,
            Tilt,
            Location,
            Zoom,
            AA,
            Comment,
            TabContainer,
        }
        /// <summary>
        /// Edge treatments for the long shadow. Blurred gets the AA pass plus a Gaussian blur with
        /// a radius of 2, AntiAliased gets the AA pass alone, and Aliased uses the hard mask
        /// directly.
        /// </summary>
        public enum AAOptions
        {
            Blurred,
            AntiAliased,
            Aliased,
        }

        protected override PropertyCollection OnCreatePropertyCollection()
        {
            // Each property takes a default, then a minimum and a maximum. The defaults are:
            // distance 4 in 0..100, angle -45 in -180..180, strength 0.75 in 0..1, and black
            // stored as an opaque 24-bit int up to 0xffffff, so no alpha is kept. Long distance is
            // 100 in 0..500, tilt is (0,-90,60) with z limited to 0..90, location runs -1..1 per
            // axis, and zoom is 1 in 0..2. The empty string only hosts a label, and the tab state
            // records the selected tab.
            List<Property> props = [
                new Int32Property(PropertyNames.Distance, 4, 0, 100),
                new DoubleProperty(PropertyNames.Angle, -45, -180, 180),
                new DoubleProperty(PropertyNames.Strength, 0.75, 0, 1),
                new Int32Property(PropertyNames.Color, ColorBgra.ToOpaqueInt32(ColorBgra.Black), 0, 0xffffff),
                new BooleanProperty(PropertyNames.OnlyShadow, false),
                new Int32Property(PropertyNames.ModernDistance, 100, 0, 500),
                new DoubleVector3Property(PropertyNames.Tilt, new Vector3Double(0, -90, 60), new Vector3Double(-180, -180, 0), new Vector3Double(180, 180, 90)),
                new DoubleVectorProperty(PropertyNames.Location, new Vector2Double(0, 0), new Vector2Double(-1, -1), new Vector2Double(1, 1)),
                new DoubleProperty(PropertyNames.Zoom, 1, 0, 2),
                StaticListChoiceProperty.CreateForEnum<AAOptions>(PropertyNames.AA, AAOptions.Blurred, false),
                new StringProperty(PropertyNames.Comment, ""),
                new TabContainerStateProperty(PropertyNames.TabContainer)
            ];

            return new PropertyCollection(props);
        }

        /// <summary>
        /// Several controls are created once and added to more than one tab, so Angle, Strength,
        /// Color and Only-shadow show and edit one shared value on every tab that holds them.
        /// </summary>
        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            // The source pixels inside the selection bounds become the backdrop of the Location
            // pad further down.
            RectInt32 bounds = Environment.Selection.RenderBounds;
            IBitmapSource<ColorBgra32> source = Environment.GetSourceBitmapBgra32().CreateClipper(bounds);

            // The order of the AddTab calls below fixes SelectedTabIndex, which OnSetToken stores
            // and OnCreateOutput switches on; reordering the tabs changes which mode each one
            // renders.
            TabContainerControlInfo configUI = new TabContainerControlInfo((TabContainerStateProperty)props[PropertyNames.TabContainer]);
            PropertyControlInfo distanceControl = PropertyControlInfo.CreateFor(props[PropertyNames.Distance]);
            PropertyControlInfo angleControl = PropertyControlInfo.CreateFor(props[PropertyNames.Angle]);
            PropertyControlInfo strengthControl = PropertyControlInfo.CreateFor(props[PropertyNames.Strength]);
            PropertyControlInfo colorControl = PropertyControlInfo.CreateFor(props[PropertyNames.Color]);
            PropertyControlInfo onlyShadowControl = PropertyControlInfo.CreateFor(props[PropertyNames.OnlyShadow]);

            #region tabs
            TabPageControlInfo dropShadowTab = new TabPageControlInfo();
            dropShadowTab.Text = "Drop Shadow";
            dropShadowTab.AddChildControl(distanceControl);
            dropShadowTab.AddChildControl(angleControl);
            dropShadowTab.AddChildControl(strengthControl);
            dropShadowTab.AddChildControl(colorControl);
            dropShadowTab.AddChildControl(onlyShadowControl);
            dropShadowTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.Comment]));
            configUI.AddTab(dropShadowTab);

            // Long Shadow uses ModernDistance in place of Distance, and it is the only tab with
            // the edge-mode choice.
            TabPageControlInfo longShadowTab = new TabPageControlInfo();
            longShadowTab.Text = "Long Shadow";
            longShadowTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.ModernDistance]));
            longShadowTab.AddChildControl(angleControl);
            longShadowTab.AddChildControl(strengthControl);
            longShadowTab.AddChildControl(colorControl);
            longShadowTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.AA]));
            longShadowTab.AddChildControl(onlyShadowControl);
            configUI.AddTab(longShadowTab);

            // The 3D tab has no angle or color control, yet the 3D render uses the angle field, so
            // the angle last set on another tab applies; its shadow colour is fixed to black.
            TabPageControlInfo threeDShadowTab = new TabPageControlInfo();
            threeDShadowTab.Text = "3D Shadow";
            threeDShadowTab.AddChildControl(distanceControl);
            threeDShadowTab.AddChildControl(strengthControl);
            threeDShadowTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.Tilt]));
            threeDShadowTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.Location]));
            threeDShadowTab.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.Zoom]));
            threeDShadowTab.AddChildControl(onlyShadowControl);
            configUI.AddTab(threeDShadowTab);
            #endregion

            // The Distance control is shared with the 3D tab, so this label appears there too.
            configUI.SetPropertyControlValue(PropertyNames.Distance, ControlInfoPropertyNames.DisplayName, "Distance");
            configUI.SetPropertyControlValue(PropertyNames.Distance, ControlInfoPropertyNames.ShowHeaderLine, false);

            #region angle
            configUI.SetPropertyControlValue(PropertyNames.Angle, ControlInfoPropertyNames.DisplayName, "Light Angle");
            // The angle chooser edits the same degrees value that every mode passes to its shadow
            // or blur angle.
            configUI.SetPropertyControlType(PropertyNames.Angle, PropertyControlType.AngleChooser);
            configUI.SetPropertyControlValue(PropertyNames.Angle, ControlInfoPropertyNames.DecimalPlaces, 3);
            configUI.SetPropertyControlValue(PropertyNames.Angle, ControlInfoPropertyNames.ShowHeaderLine, false);
            #endregion

            #region strength
            configUI.SetPropertyControlValue(PropertyNames.Strength, ControlInfoPropertyNames.DisplayName, "Strength");
            // The slider gradient runs from white at 0 to black at 1 strength.
            configUI.SetPropertyControlValue(PropertyNames.Strength, ControlInfoPropertyNames.SliderColors, new ColorBgra[] { ColorBgra.White, ColorBgra.Black });
            configUI.SetPropertyControlValue(PropertyNames.Strength, ControlInfoPropertyNames.SliderLargeChange, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Strength, ControlInfoPropertyNames.SliderSmallChange, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Strength, ControlInfoPropertyNames.UpDownIncrement, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Strength, ControlInfoPropertyNames.DecimalPlaces, 3);
            configUI.SetPropertyControlValue(PropertyNames.Strength, ControlInfoPropertyNames.ShowHeaderLine, false);
            #endregion

            #region color
            configUI.SetPropertyControlValue(PropertyNames.Color, ControlInfoPropertyNames.DisplayName, "Color");
            // The colour wheel edits an Int32 property that holds RGB only; OnSetToken makes it
            // opaque, so shadow transparency comes from Strength alone.
            configUI.SetPropertyControlType(PropertyNames.Color, PropertyControlType.ColorWheel);
            configUI.SetPropertyControlValue(PropertyNames.Color, ControlInfoPropertyNames.ShowHexAndAlpha, true);
            configUI.SetPropertyControlValue(PropertyNames.Color, ControlInfoPropertyNames.ShowHeaderLine, false);
            #endregion

            #region only shadow
            // The empty display name leaves only the description as the text beside the checkbox.
            configUI.SetPropertyControlValue(PropertyNames.OnlyShadow, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.OnlyShadow, ControlInfoPropertyNames.Description, "Only draw shadow");
            configUI.SetPropertyControlValue(PropertyNames.OnlyShadow, ControlInfoPropertyNames.ShowHeaderLine, false);
            #endregion

            #region modern distance
            configUI.SetPropertyControlValue(PropertyNames.ModernDistance, ControlInfoPropertyNames.DisplayName, "Distance");
            configUI.SetPropertyControlValue(PropertyNames.ModernDistance, ControlInfoPropertyNames.ShowHeaderLine, false);
            #endregion

            #region tilt
            configUI.SetPropertyControlValue(PropertyNames.Tilt, ControlInfoPropertyNames.DisplayName, "Tilt");
            // The roll ball and sliders edit the three tilt components, which OnCreateOutput
            // passes unchanged as the rotate-zoom Roll.
            configUI.SetPropertyControlType(PropertyNames.Tilt, PropertyControlType.RollBallAndSliders);
            configUI.SetPropertyControlValue(PropertyNames.Tilt, ControlInfoPropertyNames.UpDownIncrementX, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Tilt, ControlInfoPropertyNames.UpDownIncrementY, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Tilt, ControlInfoPropertyNames.UpDownIncrementZ, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Tilt, ControlInfoPropertyNames.DecimalPlaces, 3);
            configUI.SetPropertyControlValue(PropertyNames.Tilt, ControlInfoPropertyNames.ShowHeaderLine, false);
            #endregion

            #region location
            configUI.SetPropertyControlValue(PropertyNames.Location, ControlInfoPropertyNames.DisplayName, "Location");
            configUI.SetPropertyControlValue(PropertyNames.Location, ControlInfoPropertyNames.SliderSmallChangeX, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Location, ControlInfoPropertyNames.SliderLargeChangeX, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Location, ControlInfoPropertyNames.UpDownIncrementX, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Location, ControlInfoPropertyNames.SliderSmallChangeY, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Location, ControlInfoPropertyNames.SliderLargeChangeY, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Location, ControlInfoPropertyNames.UpDownIncrementY, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Location, ControlInfoPropertyNames.DecimalPlaces, 3);
            // Shows the clipped source image under the location pad, so the offset can be placed
            // against the image.
            configUI.SetPropertyControlValue(PropertyNames.Location, ControlInfoPropertyNames.StaticImageUnderlay, source);
            configUI.SetPropertyControlValue(PropertyNames.Location, ControlInfoPropertyNames.ShowHeaderLine, false);
            #endregion

            #region zoom
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.DisplayName, "Zoom");
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.SliderLargeChange, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.SliderSmallChange, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.UpDownIncrement, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.DecimalPlaces, 3);
            configUI.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.ShowHeaderLine, false);
            #endregion

            #region AA
            // The description acts as the caption of the drop-down, since the display name is
            // cleared below.
            configUI.SetPropertyControlValue(PropertyNames.AA, ControlInfoPropertyNames.Description, "Shadow edges: ");
            configUI.SetPropertyControlValue(PropertyNames.AA, ControlInfoPropertyNames.ShowHeaderLine, false);
            configUI.SetPropertyControlValue(PropertyNames.AA, ControlInfoPropertyNames.ShowUpDown, false);
            configUI.SetPropertyControlValue(PropertyNames.AA, ControlInfoPropertyNames.DisplayName, string.Empty);
            // The control is looked up after it was added to the Long Shadow tab; its enum values
            // then get readable captions.
            PropertyControlInfo AAControl = configUI.FindControlForPropertyName(PropertyNames.AA);
            AAControl.SetValueDisplayName(AAOptions.Blurred, "Blurred");
            AAControl.SetValueDisplayName(AAOptions.AntiAliased, "Anti-Aliased");
            AAControl.SetValueDisplayName(AAOptions.Aliased, "Aliased");
            #endregion

            #region comment
            configUI.SetPropertyControlValue(PropertyNames.Comment, ControlInfoPropertyNames.DisplayName, string.Empty);
            // The leading newline puts a blank line above the note.
            configUI.SetPropertyControlValue(PropertyNames.Comment, ControlInfoPropertyNames.Description, "\nThis effect requires a layer with transparency. Make sure that the object you want a drop shadow for is on its own layer.");
            configUI.SetPropertyControlType(PropertyNames.Comment, PropertyControlType.Label);
            configUI.SetPropertyControlValue(PropertyNames.Comment, ControlInfoPropertyNames.ShowHeaderLine, false);
            #endregion

            return configUI;
        }

        /// <summary>
        /// Sets the window title, widens the dialog by 10 percent and supplies plain-text help
        /// before the base class applies its own settings.
        /// </summary>
        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Change the effect's window title
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Drop Shadow+ v1.0";
            props[ControlInfoPropertyNames.WindowWidthScale].Value = 1.1;
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.PlainText;
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "Drop Shadow+ v1.0\nCopyright ©2024 by ElvoZa\nAll rights reserved.";
            base.OnCustomizeConfigUIWindowProperties(props);
        }

        /// <summary>
        /// The premultiplied input and output match the explicit UnPremultiply and Premultiply
        /// steps in the long-shadow graph, and the linear working space makes the blurs and mixes
        /// operate on linear colour.
        /// </summary>
        protected override void OnInitializeRenderInfo(IGpuImageEffectRenderInfo renderInfo)
        {
            renderInfo.InputAlphaMode = GpuEffectAlphaMode.Premultiplied;
            renderInfo.OutputAlphaMode = GpuEffectAlphaMode.Premultiplied;
            renderInfo.ColorContext = GpuEffectColorContext.WorkingSpaceLinear;

            base.OnInitializeRenderInfo(renderInfo);
        }

        /// <summary>
        /// Copies every setting into its field before rendering, since OnCreateOutput reads only
        /// the fields; the comment label is not read.
        /// </summary>
        protected override void OnSetToken(PropertyBasedEffectConfigToken newToken)
        {
            distance = ((Int32Property)newToken.GetProperty(PropertyNames.Distance)).Value;
            angle = ((DoubleProperty)newToken.GetProperty(PropertyNames.Angle)).Value;
            strength = ((DoubleProperty)newToken.GetProperty(PropertyNames.Strength)).Value;
            // FromOpaqueInt32 yields alpha 255; each mode then applies Strength as the alpha or as
            // an alpha scale.
            color = ColorBgra.FromOpaqueInt32(((Int32Property)newToken.GetProperty(PropertyNames.Color)).Value);
            onlyShadow = ((BooleanProperty)newToken.GetProperty(PropertyNames.OnlyShadow)).Value;
            modernDistance = ((Int32Property)newToken.GetProperty(PropertyNames.ModernDistance)).Value;
            tilt = ((DoubleVector3Property)newToken.GetProperty(PropertyNames.Tilt)).Value;
            location = ((DoubleVectorProperty)newToken.GetProperty(PropertyNames.Location)).Value;
            zoom = ((DoubleProperty)newToken.GetProperty(PropertyNames.Zoom)).Value;
            // The choice value is the boxed enum; unboxing it to int and narrowing to byte gives
            // 0, 1 or 2.
            aa = (byte)(int)((StaticListChoiceProperty)newToken.GetProperty(PropertyNames.AA)).Value;
            tabShowing = ((TabContainerStateProperty)newToken.GetProperty(PropertyNames.TabContainer)).Value.SelectedTabIndex;
            base.OnSetToken(newToken);
        }
        /// <summary>
        /// Smooths stair-stepped edges of a mask whose alpha is 0 or 255, writing every pixel of
        /// rect into result. For each pixel it checks its left and right neighbours, then the
        /// neighbours above and below. It measures how long the edge run continues, and sets alpha
        /// along the run to a linear ramp. selection bounds every run scan and excludes border
        /// pixels, so neighbour indexes stay inside it.
        /// </summary>
        private void AA(RegionPtr<ColorBgra32> result, RegionPtr<ColorBgra32> src, RectInt32 rect, RectInt32 selection)
        {
            // c starts as the source pixel and carries through both passes, so the vertical pass
            // tests the alpha the horizontal pass may already have changed.
            ColorBgra c;
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                for (int x = rect.Left; x < rect.Right; x++)
                {

                    c = src[x, y];
                    // With i = 1 the neighbour is x-1 (left); with i = -1 it is x+1 (right).
                    for (int i = 1; i >= -1; i -= 2)
                    {
                        // A transparent pixel beside a fully opaque one lies on a vertical edge in
                        // column x.
                        if (x > selection.Left && x < selection.Right - 1 && c.A == 0 && src[x - i, y].A == 255)
                        {
                            // bottomA and topA walk down and up while the same transparent/opaque
                            // pairing holds, and stop at the first row where it breaks or at the
                            // selection edge.
                            int bottomA = y;
                            while (src[x, bottomA].A == 0 && src[x - i, bottomA].A == 255 && bottomA < selection.Bottom - 1)
                            {
                                bottomA++;
                            }

                            int topA = y;
                            while (src[x, topA].A == 0 && src[x - i, topA].A == 255 && topA > selection.Top)
                            {
                                topA--;
                            }

                            // The run is closed above by an opaque pixel, and this is the upper
                            // half. tempTopA + tempBottomA reduces to (topA + bottomA - 2y) /
                            // (bottomA - topA - 1). With topA 0 and bottomA 5, row 1 gives 3/4 and
                            // alpha 95, and row 2, the midpoint, gives 1/4 and alpha 31. The
                            // colour comes from the opaque neighbour.
                            if (src[x, topA].A == 255 && y <= (bottomA + topA) / 2)
                            {
                                double tempTopA = (y + 0.5) / (topA - bottomA + 1) + 0.5 * (bottomA + topA) / (-topA + bottomA - 1);
                                double tempBottomA = (y - 0.5) / (topA - bottomA + 1) + 0.5 * (bottomA + topA) / (-topA + bottomA - 1);

                                c = src[x - i, y];
                                c.A = (byte)((tempTopA + tempBottomA) * 127);
                            }
                            // This handles the lower half of a run that is closed below by an
                            // opaque pixel in column x; alpha is taken as 255 minus the same ramp
                            // sum.
                            if (src[x, bottomA].A == 255 && y > (bottomA + topA) / 2)
                            {
                                double tempTopA = (y + 0.5) / (topA - bottomA + 1) + 0.5 * (bottomA + topA) / (-topA + bottomA - 1);
                                double tempBottomA = (y - 0.5) / (topA - bottomA + 1) + 0.5 * (bottomA + topA) / (-topA + bottomA - 1);

                                c = src[x - i, y];
                                c.A = (byte)(255 - (tempTopA + tempBottomA) * 127);
                            }
                        }
                        // This is the mirror case, an opaque pixel beside a transparent neighbour.
                        // The run is measured the same way, but the ramp value is added to or
                        // subtracted from c.A rather than replacing it.
                        if (x > selection.Left && x < selection.Right - 1 && src[x, y].A == 255 && src[x - i, y].A == 0)
                        {
                            int bottomA = y;
                            while (src[x, bottomA].A == 255 && src[x - i, bottomA].A == 0 && bottomA < selection.Bottom - 1)
                            {
                                bottomA++;
                            }

                            int topA = y;
                            while (src[x, topA].A == 255 && src[x - i, topA].A == 0 && topA > selection.Top)
                            {
                                topA--;
                            }

                            if (src[x, bottomA].A == 0 && y > (bottomA + topA) / 2)
                            {
                                double tempTopA = (y + 0.5) / (topA - bottomA + 1) + 0.5 * (bottomA + topA) / (-topA + bottomA - 1);
                                double tempBottomA = (y - 0.5) / (topA - bottomA + 1) + 0.5 * (bottomA + topA) / (-topA + bottomA - 1);

                                c.A += (byte)((tempTopA + tempBottomA) * 127);
                            }
                            if (src[x, topA].A == 0 && y < (bottomA + topA) / 2)
                            {
                                double tempTopA = (y + 0.5) / (topA - bottomA + 1) + 0.5 * (bottomA + topA) / (-topA + bottomA - 1);
                                double tempBottomA = (y - 0.5) / (topA - bottomA + 1) + 0.5 * (bottomA + topA) / (-topA + bottomA - 1);

                                c.A -= (byte)((tempTopA + tempBottomA) * 127);
                            }
                        }
                    }
                    // The vertical pass uses i = 1 for the row above and i = -1 for the row below,
                    // and walks along x to find leftA and rightA for horizontal edges.
                    for (int i = 1; i >= -1; i -= 2)
                    {
                        // The walks here continue while the neighbour row is below 255, not only
                        // while it is 0.
                        if (y > selection.Top && y < selection.Bottom - 1 && c.A == 255 && src[x, y - i].A == 0)
                        {
                            int rightA = x;
                            while (src[rightA, y].A == 255 && src[rightA, y - i].A < 255 && rightA < selection.Right - 1)
                            {
                                rightA++;
                            }
                            int leftA = x;
                            while (src[leftA, y].A == 255 && src[leftA, y - i].A < 255 && leftA > selection.Left)
                            {
                                leftA--;
                            }

                            // At the exact midpoint only tempRightA is used, halved, so the ramp
                            // meets the other half without a jump.
                            if (src[leftA, y].A == 0 && x <= (rightA + leftA) / 2)
                            {

                                double tempRightA = (x + 0.5) / (rightA - leftA - 1) + 0.5 * (rightA + leftA) / (leftA - rightA + 1);
                                double tempLeftA = (x - 0.5) / (rightA - leftA - 1) + 0.5 * (rightA + leftA) / (leftA - rightA + 1);
                                if (x == (rightA + leftA) / 2)
                                {
                                    c.A = (byte)(255 - tempRightA / 2 * 127);
                                }
                                else
                                {
                                    c.A += (byte)((tempRightA + tempLeftA) * 127);
                                }
                            }
                            if (src[rightA, y].A == 0 && x >= (rightA + leftA) / 2)
                            {
                                double tempRightA = (x + 0.5) / (leftA - rightA + 1) + 0.5 * (rightA + leftA) / (rightA - leftA - 1);
                                double tempLeftA = (x - 0.5) / (leftA - rightA + 1) + 0.5 * (rightA + leftA) / (rightA - leftA - 1);
                                if (x == (rightA + leftA) / 2)
                                {
                                    c.A = (byte)(255 - tempLeftA / 2 * 127);
                                }
                                else
                                {
                                    c.A += (byte)((tempRightA + tempLeftA) * 127);
                                }
                            }
                        }

                        // A transparent pixel beside an opaque row takes the neighbour's colour,
                        // and its alpha comes from the ramp toward the opaque end of the run.
                        if (y > selection.Top && y < selection.Bottom - 1 && c.A == 0 && src[x, y - i].A == 255)
                        {
                            int rightA = x;
                            while (src[rightA, y].A == 0 && src[rightA, y - i].A == 255 && rightA < selection.Right - 1)
                            {
                                rightA++;
                            }
                            int leftA = x;
                            while (src[leftA, y].A == 0 && src[leftA, y - i].A == 255 && leftA > selection.Left)
                            {
                                leftA--;
                            }

                            // Here the sum reduces to (2x - rightA - leftA) / (rightA - leftA -
                            // 1). With leftA 0 and rightA 5, x 4 gives 0.75 and alpha 95, x 3
                            // gives 0.25 and alpha 31, and the midpoint x 2 gives 0. Alpha
                            // therefore climbs toward the opaque pixel at rightA.
                            if (src[rightA, y].A == 255 && x >= (rightA + leftA) / 2)
                            {
                                c = src[x, y - i];
                                double tempRightA = (x + 0.5) / (rightA - leftA - 1) + 0.5 * (rightA + leftA) / (leftA - rightA + 1);
                                double tempLeftA = (x - 0.5) / (rightA - leftA - 1) + 0.5 * (rightA + leftA) / (leftA - rightA + 1);
                                if (x == (rightA + leftA) / 2)
                                {
                                    c.A = (byte)(tempRightA / 2 * 127);
                                }
                                else
                                {
                                    c.A = (byte)((tempRightA + tempLeftA) * 127);
                                }
                            }
                            // This mirrors the case above: with leftA 0 and rightA 5, x 1 gives
                            // 0.75 and alpha 95, climbing toward the opaque pixel at leftA.
                            if (src[leftA, y].A == 255 && x <= (rightA + leftA) / 2)
                            {
                                c = src[x, y - i];
                                double tempRightA = (x + 0.5) / (leftA - rightA + 1) + 0.5 * (rightA + leftA) / (rightA - leftA - 1);
                                double tempLeftA = (x - 0.5) / (leftA - rightA + 1) + 0.5 * (rightA + leftA) / (rightA - leftA - 1);
                                if (x == (rightA + leftA) / 2)
                                {
                                    c.A = (byte)(tempLeftA / 2 * 127);
                                }
                                else
                                {
                                    c.A = (byte)((tempRightA + tempLeftA) * 127);
                                }
                            }
                        }
                    }

                    // src is never written, so each decision reads the original mask rather than
                    // pixels already smoothed.
                    result[x, y] = c;
                }
            }
        }
        /// <summary>
        /// Builds the output graph for the selected tab from the fields set by OnSetToken. Two
        /// document-sized bitmaps are allocated on every call, used only by the long-shadow mode,
        /// and disposed when the method exits.
        /// </summary>
        protected override IDeviceImage OnCreateOutput(IDeviceContext deviceContext)
        {
            // The buffered source feeds several nodes, including the final mix that draws the
            // original over the shadow.
            var source = deviceContext.CreateBufferedImage(Environment.SourceImage);
            IImagingFactory imagingFactory = Services.GetService<IImagingFactory>();
            using var tempBitmap1 = imagingFactory.CreateBitmap<ColorBgra32>(Environment.Document.Size);
            using var tempBitmap2 = imagingFactory.CreateBitmap<ColorBgra32>(Environment.Document.Size);

            
            switch (tabShowing)
            {
                case 0:    //Drop Shadow
                    #region Drop Shadow
                    // The blur radius is set equal to the offset, so longer shadows are also
                    // softer. Alpha is 255 times strength, truncated; 0.75 gives 191.
                    var ds = new PdnDropShadowEffect(deviceContext);
                    ds.SetInput(0, source, true);
                    ds.Properties.Angle.SetValue((float)angle);
                    ds.Properties.BlurRadius.SetValue(distance);
                    ds.Properties.Distance.SetValue(distance);
                    ds.Properties.Color.SetValue((ColorRgba128Float)ColorBgra.FromBgra(color.B, color.G, color.R, (byte)(255 * strength)));
                    ds.Properties.ShadowOnly.SetValue(onlyShadow);
                    return ds;
                #endregion
                case 1:    //Long Shadow
                    #region Long Shadow
                    // This is a black, unblurred, shadow-only silhouette offset by 1.5 pixels
                    // along the angle, and it seeds the motion blur.
                    var castShadow = new PdnDropShadowEffect(deviceContext);
                    castShadow.SetInput(0, source, true);
                    castShadow.Properties.Angle.SetValue((float)angle);
                    castShadow.Properties.BlurRadius.SetValue(0);
                    castShadow.Properties.Distance.SetValue(1.5f);
                    castShadow.Properties.Color.SetValue((ColorRgba128Float)ColorBgra.Black);
                    castShadow.Properties.ShadowOnly.SetValue(true);

                    // A non-centred motion blur along the light angle streaks the silhouette out
                    // by modernDistance pixels on one side.
                    var motionBlur = new PdnMotionBlurEffect(deviceContext);
                    motionBlur.Properties.Angle.SetValue((float)angle);
                    motionBlur.Properties.Centered.SetValue(false);
                    motionBlur.Properties.AlphaMode.SetValue(PdnMotionBlurAlphaMode.ShiftWrap);
                    motionBlur.SetInput(0, castShadow, true);
                    motionBlur.Properties.Distance.SetValue(modernDistance);

                    var unpremultiply = new UnPremultiplyEffect(deviceContext);
                    unpremultiply.Properties.Input.Set(motionBlur, true);

                    var matrix1 = new ColorMatrixEffect(deviceContext); //this fixes the PdnMotionBlurEffect edge wrapping
                    matrix1.Properties.Input.Set(unpremultiply, true);
                    // The matrix multiplies alpha by 255 and leaves RGB alone, so any alpha of at
                    // least 1/255 reaches 1 or more.
                    matrix1.Properties.ColorMatrix.SetValue(new Matrix5x4Float(
                        1f, 0f, 0f, 0,
                        0f, 1f, 0f, 0,
                        0f, 0f, 1f, 0,
                        0f, 0f, 0f, 255,
                        0f, 0f, 0f,   0
                        ));

                    // The inner PrecisionEffect stores the result as 8-bit normalized, clamping
                    // alpha to 1 and quantizing it to multiples of 1/255; the outer one returns to
                    // float for the next step.
                    var longPrecisionBugFix = new PrecisionEffect(deviceContext, new PrecisionEffect(deviceContext, matrix1, BufferPrecision.UInt8Normalized), BufferPrecision.Float32);

                    var matrix2 = new ColorMatrixEffect(deviceContext); //this fixes the PdnMotionBlurEffect not having equal alpha
                    matrix2.Properties.Input.Set(longPrecisionBugFix, true);
                    matrix2.Properties.ColorMatrix.SetValue(new Matrix5x4Float(
                        1f, 0f, 0f, 0,
                        0f, 1f, 0f, 0,
                        0f, 0f, 1f, 0,
                        0f, 0f, 0f, 255,
                        0f, 0f, 0f,   0
                        ));

                    // Because the first quantization left only multiples of 1/255, this second
                    // x255 round makes every alpha either 0 or fully opaque, which is the mask AA
                    // expects.
                    var longPrecision = new PrecisionEffect(deviceContext, new PrecisionEffect(deviceContext, matrix2, BufferPrecision.UInt8Normalized), BufferPrecision.Float32);
                    
                    // The hard mask is rendered into tempBitmap1 as premultiplied 8-bit pixels,
                    // and AA reads it and writes the smoothed mask into tempBitmap2; rect and
                    // selection are both the whole source bounds.
                    using (IBitmapLock<ColorBgra32> bitmapLock = tempBitmap2.Lock(BitmapLockOptions.ReadWrite))
                    using (IBitmapLock<ColorBgra32> lockItForMe = tempBitmap1.Lock(BitmapLockOptions.Read))
                    {
                        using (var pargb32 = deviceContext.CreateBitmapSourceFromImage<ColorPbgra32>(Environment.Document.Size, longPrecision))
                            pargb32.CopyPixels(lockItForMe.AsRegionPtr().Cast<ColorPbgra32>());

                        AA(bitmapLock.AsRegionPtr(), lockItForMe.AsRegionPtr(), Environment.SourceImage.GetLocalBounds(deviceContext).Int32Bound, Environment.SourceImage.GetLocalBounds(deviceContext).Int32Bound);
                    }
                    // Brings the smoothed CPU mask back into the GPU graph.
                    var source2 = deviceContext.CreateImageFromBitmap(tempBitmap2);

                    var matrix4 = new ColorMatrixEffect(deviceContext);
                    // Aliased skips the smoothed bitmap and uses the hard mask directly.
                    if (aa >= (byte)AAOptions.Aliased)
                    {
                        matrix4.Properties.Input.Set(longPrecision, true);
                    }
                    else
                    {
                        matrix4.Properties.Input.Set(source2, true);
                    }
                    // Only alpha is scaled, by strength; RGB is left alone because the swizzle
                    // below takes just the A channel from this node.
                    matrix4.Properties.ColorMatrix.SetValue(new Matrix5x4Float(
                        1f, 0f, 0f, 0,
                        0f, 1f, 0f, 0,
                        0f, 0f, 1f, 0,
                        0f, 0f, 0f, (float)strength,
                        0f, 0f, 0f,   0
                        ));

                    // A flood of the shadow colour supplies RGB to the swizzle, with alpha taken
                    // from the scaled mask; the swizzle works unpremultiplied, so the result is
                    // premultiplied afterwards.
                    var flood = new FloodEffect(deviceContext);
                    flood.Properties.Color.SetValue((Vector4Float)(ColorRgba128Float)color);

                    //SwizzleInput(0, 0, 0, 1, mask as A-chanel, target)
                    var swizzle = new InputSwizzleEffect(deviceContext);
                    swizzle.Properties.AlphaMode.SetValue(InputSwizzleAlphaMode.Unpremultiply);
                    swizzle.InputCount = 2;
                    swizzle.SetInput(0, flood, true);
                    swizzle.SetInput(1, matrix4, true);
                    swizzle.Properties.RedInputIndex.SetValue(0);
                    swizzle.Properties.GreenInputIndex.SetValue(0);
                    swizzle.Properties.BlueInputIndex.SetValue(0);
                    swizzle.Properties.AlphaInputIndex.SetValue(1);
                    swizzle.Properties.AlphaInputChannel.SetValue(ChannelSelector.A);

                    var postSwizzlePremultipy = new PremultiplyEffect(deviceContext);
                    postSwizzlePremultipy.Properties.Input.Set(swizzle, true);

                    // Index 0 is the sharp mask, used for AntiAliased and Aliased; index 1 is the
                    // same mask blurred with a radius of 2, used for Blurred.
                    var ise = new InputSelectorEffect(deviceContext);
                    ise.InputCount = 2;
                    ise.Properties.Inputs[0].Set(postSwizzlePremultipy, true);

                    var shadowBlur = new GaussianBlurEffect2(deviceContext);
                    shadowBlur.SetInput(0, postSwizzlePremultipy, true);
                    shadowBlur.Properties.StandardDeviation.SetValue(StandardDeviation.FromRadius(2));
                    shadowBlur.Properties.Optimization.SetValue(GaussianBlurOptimization2.Quality);
                    ise.Properties.Inputs[1].Set(shadowBlur, true);

                    if (aa >= (byte)AAOptions.AntiAliased)
                    {
                        ise.Properties.Index.SetValue(0);
                    }
                    else
                    {
                        ise.Properties.Index.SetValue(1);
                    }

                    if (onlyShadow == true) return ise;

                    // Draws the original source over the shadow with normal blending in straight
                    // alpha.
                    var mix = new MixEffect(deviceContext);
                    mix.Properties.Mode.SetValue(MixMode.Normal);
                    mix.Properties.AlphaMode.SetValue(MixAlphaMode.Straight);
                    mix.Properties.Destination.Set(ise, true);
                    mix.Properties.Source.Set(source, true);
                    return mix;
                #endregion
                case 2:    //3D Shadow
                    #region 3D Shadow
                    // The black drop shadow is built shadow-only, straight from the source image,
                    // with alpha set to 255 times strength, and the rotate-zoom below then tilts
                    // it in 3D.
                    var threeDshadow = new PdnDropShadowEffect(deviceContext);
                    threeDshadow.SetInput(0, Environment.SourceImage, true);
                    threeDshadow.Properties.Angle.SetValue((float)angle);
                    threeDshadow.Properties.BlurRadius.SetValue(distance);
                    threeDshadow.Properties.Distance.SetValue(distance);
                    threeDshadow.Properties.Color.SetValue((ColorRgba128Float)ColorBgra.Black.NewAlpha((byte)(255 * strength)));
                    threeDshadow.Properties.ShadowOnly.SetValue(true);
#pragma warning disable CS0618 // Type or member is obsolete
                    rzEffect = new PdnRotateZoomEffect(deviceContext);
#pragma warning restore CS0618 // Type or member is obsolete
                    rzEffect.SetInput(0, threeDshadow);
                    // The tilt goes in as the Roll, the location in -1..1 as the offset, and edge
                    // pixels are smeared at quality 2.
                    rzEffect.Properties.Roll.SetValue((Vector3Float)tilt);
                    rzEffect.Properties.Offset.SetValue((Vector2Float)location);
                    rzEffect.Properties.EdgeMode.SetValue(PdnDistortionEdgeMode.Smear);
                    rzEffect.Properties.Zoom.SetValue((float)zoom);
                    rzEffect.Properties.Quality.SetValue(2);
                    if (onlyShadow == true) return rzEffect;
                    var o = new MixEffect(deviceContext);
                    o.Properties.Mode.SetValue(MixMode.Normal);
                    o.Properties.AlphaMode.SetValue(MixAlphaMode.Straight);
                    o.Properties.Destination.Set(rzEffect, true);
                    o.Properties.Source.Set(source, true);
                    return o;
                #endregion
                // Any index other than 0, 1 or 2 renders the unchanged source.
                default:   //no tab or invalid tab
                    return source;
            }
        }
    }
}

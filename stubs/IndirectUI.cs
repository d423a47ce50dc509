// A plain stand-in for Paint.NET's IndirectUI: the dialog's controls form a tree (tab container, tab pages,
// property controls) and keep what the plug-in sets on them for the host to read.
using PaintDotNet.PropertySystem;

namespace PaintDotNet.IndirectUI
{
    public enum ControlInfoPropertyNames
    {
        DisplayName, Description, ShowHeaderLine, DecimalPlaces, ShowHexAndAlpha, ShowUpDown, StaticImageUnderlay,
        SliderColors, SliderLargeChange, SliderSmallChange, UpDownIncrement,
        SliderLargeChangeX, SliderSmallChangeX, SliderLargeChangeY, SliderSmallChangeY,
        UpDownIncrementX, UpDownIncrementY, UpDownIncrementZ,
        WindowTitle, WindowWidthScale, WindowHelpContentType, WindowHelpContent,
    }

    public enum PropertyControlType { Default, AngleChooser, ColorWheel, Label, RollBallAndSliders }

    public enum WindowHelpContentType { None, PlainText }

    public class ControlInfo
    {
        public List<ControlInfo> Children { get; } = [];

        public void AddChildControl(ControlInfo control) => Children.Add(control);

        public PropertyControlInfo FindControlForPropertyName(object propertyName) =>
            this is PropertyControlInfo control && control.Property.Name.Equals(propertyName)
                ? control
                : Children.Select(child => child.FindControlForPropertyName(propertyName)).FirstOrDefault(found => found != null);

        public void SetPropertyControlValue(object propertyName, ControlInfoPropertyNames controlPropertyName, object value) =>
            FindControlForPropertyName(propertyName).ControlProperties[controlPropertyName] = value;

        public void SetPropertyControlType(object propertyName, PropertyControlType controlType) =>
            FindControlForPropertyName(propertyName).ControlType = controlType;
    }

    public sealed class PropertyControlInfo(Property property) : ControlInfo
    {
        public Property Property => property;
        public PropertyControlType ControlType { get; set; }
        public Dictionary<ControlInfoPropertyNames, object> ControlProperties { get; } = [];
        public Dictionary<object, string> ValueDisplayNames { get; } = [];

        public static PropertyControlInfo CreateFor(Property property) => new(property);

        public void SetValueDisplayName(object value, string displayName) => ValueDisplayNames[value] = displayName;
    }

    public sealed class TabPageControlInfo : ControlInfo
    {
        public string Text { get; set; }
    }

    public sealed class TabContainerControlInfo : ControlInfo
    {
        // The tab the user picks is the value of the state property.
        public TabContainerControlInfo(TabContainerStateProperty stateProperty)
        {
        }

        public void AddTab(TabPageControlInfo tab) => AddChildControl(tab);
    }
}

// A plain stand-in for Paint.NET's property system: each property holds its name, default and value,
// and refuses a value of the wrong kind or outside its range, as the host's controls do.
using PaintDotNet.Rendering;

namespace PaintDotNet.PropertySystem
{
    public class Property
    {
        private object value;

        protected Property(object name, object defaultValue)
        {
            Name = name;
            DefaultValue = value = defaultValue;
        }

        public object Name { get; }
        public object DefaultValue { get; }

        public object Value
        {
            get => value;
            // Paint.NET's Property also refuses any new value while the property is read-only.
            // This stub has no read-only state, so only IsValid decides.
            set => this.value = IsValid(value) ? value : throw new ArgumentException($"{Name} does not take the value {value}");
        }

        protected virtual bool IsValid(object value) => true;
    }

    public class Property<T>(object name, T defaultValue) : Property(name, defaultValue)
    {
        public new T Value
        {
            get => (T)base.Value;
            set => base.Value = value;
        }

        protected override bool IsValid(object value) => value is T;
    }

    public abstract class ScalarProperty<T>(object name, T defaultValue, T minValue, T maxValue) : Property<T>(name, defaultValue)
        where T : IComparable<T>
    {
        protected override bool IsValid(object value) => value is T v && v.CompareTo(minValue) >= 0 && v.CompareTo(maxValue) <= 0;
    }

    public sealed class Int32Property(object name, int defaultValue, int minValue, int maxValue)
        : ScalarProperty<int>(name, defaultValue, minValue, maxValue);

    public sealed class DoubleProperty(object name, double defaultValue, double minValue, double maxValue)
        : ScalarProperty<double>(name, defaultValue, minValue, maxValue);

    public sealed class BooleanProperty(object name, bool defaultValue) : Property<bool>(name, defaultValue);

    public sealed class StringProperty(object name, string defaultValue) : Property<string>(name, defaultValue);

    public sealed class DoubleVectorProperty(object name, Vector2Double defaultValue, Vector2Double minValue, Vector2Double maxValue)
        : Property<Vector2Double>(name, defaultValue)
    {
        protected override bool IsValid(object value) => value is Vector2Double v
            && v.X >= minValue.X && v.Y >= minValue.Y && v.X <= maxValue.X && v.Y <= maxValue.Y;
    }

    public sealed class DoubleVector3Property(object name, Vector3Double defaultValue, Vector3Double minValue, Vector3Double maxValue)
        : Property<Vector3Double>(name, defaultValue)
    {
        protected override bool IsValid(object value) => value is Vector3Double v
            && v.X >= minValue.X && v.Y >= minValue.Y && v.Z >= minValue.Z && v.X <= maxValue.X && v.Y <= maxValue.Y && v.Z <= maxValue.Z;
    }

    public sealed class StaticListChoiceProperty(object name, object[] valueChoices, object defaultValue) : Property<object>(name, defaultValue)
    {
        public object[] ValueChoices => valueChoices;

        /// <summary>
        /// This stub ignores sortValuesByDisplayName, so the choices always keep the enum's
        /// declaration order. Paint.NET sorts them by display name when it is true.
        /// </summary>
        public static StaticListChoiceProperty CreateForEnum<TEnum>(object name, TEnum defaultValue, bool sortValuesByDisplayName)
            where TEnum : struct, Enum => new(name, [.. Enum.GetValues<TEnum>().Cast<object>()], defaultValue);

        protected override bool IsValid(object value) => Array.IndexOf(valueChoices, value) >= 0;
    }

    public sealed record TabContainerState(int SelectedTabIndex);

    public sealed class TabContainerStateProperty(object name) : Property<TabContainerState>(name, new TabContainerState(0));

    public sealed class PropertyCollection(IEnumerable<Property> properties)
    {
        private readonly Property[] all = [.. properties];

        public Property this[object name] => Array.Find(all, p => p.Name.Equals(name));
    }
}

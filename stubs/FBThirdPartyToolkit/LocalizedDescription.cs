// Stands in for the maker's FBThirdPartyToolkit enum helpers: a description attribute read from a
// project's Properties.Resources, the type converter that shows it, and a generic enum-to-bool
// converter for toggle buttons.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;

namespace FBThirdPartyToolkit
{
    /// <summary>
    /// Description taken from the string resource named key in the resources class (its static
    /// property of that name), formatted with args when given; the key itself if there is none.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private readonly string key;
        private readonly Type resourceType;
        private readonly object[] args;

        public LocalizedDescriptionAttribute(string key, Type resourceType, params object[] args)
        {
            this.key = key;
            this.resourceType = resourceType;
            this.args = args;
        }

        public override string Description
        {
            get
            {
                string text = resourceType?.GetProperty(key, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as string ?? key;
                return (args != null && args.Length > 0) ? string.Format(text, args) : text;
            }
        }
    }

    /// <summary>Shows an enum value as the Description of its member, or its name when it has none.</summary>
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type) : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null)
            {
                FieldInfo field = value.GetType().GetField(value.ToString());
                DescriptionAttribute attribute = field?.GetCustomAttribute<DescriptionAttribute>();
                if (attribute != null && !string.IsNullOrEmpty(attribute.Description))
                    return attribute.Description;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>
    /// Binds an enum value to a toggle: true when the value is the member named by the parameter;
    /// checking the toggle sets that member, unchecking leaves the value as it is.
    /// </summary>
    public class EnumTypeConverter<T> : IValueConverter where T : struct
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value.ToString().Equals(parameter as string, StringComparison.InvariantCultureIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is bool) || !(bool)value)
                return Binding.DoNothing;
            return Enum.Parse(typeof(T), parameter as string, true);
        }
    }
}

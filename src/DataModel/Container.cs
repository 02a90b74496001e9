using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Management.Automation;

namespace Obrotro.GroupPolicy.DataModel
{
    /// <summary>
    /// Shared services of the data model.
    /// </summary>
    public static class Container
    {
        public static EnumerationMap EnumerationMap { get; } = new EnumerationMap();
    }

    /// <summary>
    /// Hands out the converters that turn values given by scripts into the model's types. An
    /// enumeration's converter ends a wrong name in a FormatException.
    /// </summary>
    public class EnumerationMap
    {
        public TypeConverter GetConverter(Type type)
        {
            if (type.IsEnum)
            {
                return new EnumConverter(type);
            }
            if (type == typeof(Collection<String>))
            {
                return new StringCollectionConverter();
            }
            return TypeDescriptor.GetConverter(type);
        }

        /// <summary>
        /// Makes a string collection from a single value or from a sequence of values.
        /// </summary>
        private class StringCollectionConverter : TypeConverter
        {
            public override Object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, Object value)
            {
                var items = value is IEnumerable sequence && !(value is String) ? sequence.Cast<Object>() : new[] { value };
                return new Collection<String>(items.Select(i => (i is PSObject ps ? ps.BaseObject : i)?.ToString()).ToList());
            }
        }
    }
}

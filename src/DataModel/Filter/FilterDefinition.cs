using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.GroupPolicy.DataModel.Filter
{
    /// <summary>
    /// A kind of filter, such as the client's IP address, and the versions it belongs to.
    /// </summary>
    public class FilterDefinition
    {
        public FilterDefinition(String name, String localizedName, params String[] versions)
        {
            Name = name;
            LocalizedName = localizedName;
            Versions = versions;
        }

        public String Name { get; }

        public String LocalizedName { get; }

        internal String[] Versions { get; }

        /// <summary>
        /// Every filter definition there is.
        /// </summary>
        public static IReadOnlyList<FilterDefinition> All { get; } = new[]
        {
            new FilterDefinition("ClientIP", "Client IP address", "AD", "XD", "XA"),
            new FilterDefinition("ClientName", "Client name", "AD", "XD", "XA"),
            new FilterDefinition("User", "User or group", "AD", "XD", "XA"),
            new FilterDefinition("DeliveryGroup", "Delivery group", "XD"),
            new FilterDefinition("WorkerGroup", "Worker group", "XA"),
        };

        internal static FilterDefinition Find(String name)
        {
            return All.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A filter of a policy: its name, the definition it is of, and the value it matches.
    /// </summary>
    public class PolicyFilter : ICloneable
    {
        public PolicyFilter(String name, String type, String value)
        {
            Name = name;
            Type = type;
            Value = value;
        }

        public String Name { get; set; }

        public String Type { get; }

        public String Value { get; set; }

        public Object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// A filter together with its definition.
    /// </summary>
    public class FilterNode
    {
        internal FilterNode(FilterDefinition definition, PolicyFilter filter)
        {
            Definition = definition;
            Filter = filter;
        }

        public FilterDefinition Definition { get; }

        public PolicyFilter Filter { get; }

        /// <summary>
        /// Gives an edited copy: changes to it leave this node's filter alone.
        /// </summary>
        public FilterNode BeginEdit()
        {
            return new FilterNode(Definition, (PolicyFilter)Filter.Clone());
        }
    }

    /// <summary>
    /// The filters of one definition, a view over the collection of all a policy's filters.
    /// </summary>
    public class FilterType
    {
        internal FilterType(FilterDefinition attribute, FilterCollection parentCollection)
        {
            Attribute = attribute;
            ParentCollection = parentCollection;
        }

        public FilterDefinition Attribute { get; }

        public FilterCollection ParentCollection { get; }

        public IEnumerable<FilterNode> Nodes => ParentCollection.Where(n => n.Definition == Attribute).ToList();
    }
}

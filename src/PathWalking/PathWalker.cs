using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Obrotro.GroupPolicy.DataModel;
using Obrotro.GroupPolicy.DataModel.Filter;

namespace Obrotro.GroupPolicy.PsProvider.PathWalking
{
    /// <summary>
    /// Walks a drive's tree one path element a level: each level picks its children with
    /// Utilities.Filter and hands the item at the end of the path to Utilities.Process.
    /// </summary>
    public static class PathWalker
    {
        /// <summary>
        /// The drive's root holds the scopes, each of which shows its policies.
        /// </summary>
        public static void ResolvePath(this IEnumerable<IScope> scopes, String parentPath, Queue<String> path, ModelVisitor visitor)
        {
            Log.Tracer.TraceInformation("PathWalker.cs-25 " + parentPath);
            visitor.Scope = null;
            if (path.Count == 0)
            {
                Utilities.Process(parentPath, String.Empty, visitor, scopes, scopes);
                return;
            }
            foreach (var scope in Utilities.Filter(path, scopes.Select(s => Pair(s.Name, s))))
            {
                visitor.Scope = scope;
                ((IDictionary)scope.Policies).ResolvePath(parentPath, scope.Name, new Queue<String>(path), visitor);
            }
        }

        /// <summary>
        /// A path is valid when it names at least one item of the model.
        /// </summary>
        public static Boolean IsValidPath(this IEnumerable<IScope> scopes, VersionToken versions, Queue<String> path)
        {
            var found = false;
            try
            {
                scopes.ResolvePath(String.Empty, path, new ModelVisitor(ResolvePathTarget.ModelObject, (p, o) => found = true) { SupportedVersions = versions });
            }
            catch (IOException)
            {
                return false;
            }
            return found;
        }

        public static void ResolvePath(this IDictionary dictionary, String parentPath, String name, Queue<String> path, ModelVisitor visitor)
        {
            var items = dictionary.Keys.Cast<Object>().Select(k => Pair(k.ToString(), dictionary[k]));
            ResolveChildren(dictionary, parentPath, name, path, visitor, items, Utilities.CreateNamedObject(dictionary, name, false));
        }

        public static void ResolvePath(this IList list, String parentPath, String name, Queue<String> path, ModelVisitor visitor)
        {
            var items = list.Cast<Object>().Select((item, index) => Pair(index.ExternalIndex(), item));
            ResolveChildren(list, parentPath, name, path, visitor, items, Utilities.CreateNamedObject(list, name, false));
        }

        /// <summary>
        /// Any other item: a filter collection shows its filters by name and, unlisted, its filter
        /// types; a filter type its filters; any other object the properties that hold lists.
        /// </summary>
        public static void ResolveSettingItem(this Object item, Object external, String parentPath, String name, Queue<String> path, ModelVisitor visitor)
        {
            switch (item)
            {
                case FilterCollection filters:
                    var types = filters.Types.ToList();
                    var wanted = path.Count > 0 ? path.Peek() : null;
                    ResolveChildren(filters, parentPath, name, path, visitor, filters.Select(n => Pair(n.Filter.Name, (Object)n)), external, types.Select(t => t.Attribute.Name).ToArray());
                    foreach (var type in types.Where(t => t.Attribute.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase)))
                    {
                        type.ResolveSettingItem(type, Combine(parentPath, name), type.Attribute.Name, new Queue<String>(path), visitor);
                    }
                    break;
                case FilterType type:
                    ResolveChildren(type, parentPath, name, path, visitor, type.Nodes.Select(n => Pair(n.Filter.Name, (Object)n)), external);
                    break;
                default:
                    ResolveChildren(item, parentPath, name, path, visitor, ContainerProperties(item), external);
                    break;
            }
        }

        /// <summary>
        /// Processes the item when the path ends here, else walks on into each child that the next
        /// path element names.
        /// </summary>
        private static void ResolveChildren(Object item, String parentPath, String name, Queue<String> path, ModelVisitor visitor, IEnumerable<KeyValuePair<String, Object>> children, Object external, params String[] hiddenFiles)
        {
            if (path.Count == 0)
            {
                Utilities.Process(parentPath, name, visitor, item, external);
                return;
            }
            var childPath = Combine(parentPath, name);
            var named = children.Select(c => Pair(c.Key, Tuple.Create(c.Key, c.Value)));
            foreach (var child in Utilities.Filter(path, named, hiddenFiles))
            {
                var value = child.Item2;
                var childExternal = value is Setting ? value.ConvertToPsObject()
                    : value is FilterNode node ? node.Filter.ConvertToPsObject()
                    : Utilities.CreateNamedObject(value, child.Item1, value is Policy || value is FilterType);
                Utilities.ResolveUnknownObject(value, childExternal, childPath, child.Item1, new Queue<String>(path), visitor);
            }
        }

        /// <summary>
        /// The public properties of an item that hold lists, such as a policy's Settings and
        /// Filters or a multi-string setting's Values.
        /// </summary>
        internal static IEnumerable<KeyValuePair<String, Object>> ContainerProperties(Object item)
        {
            return item.GetType().GetProperties()
                .Where(p => p.GetIndexParameters().Length == 0 && typeof(IEnumerable).IsAssignableFrom(p.PropertyType) && p.PropertyType != typeof(String))
                .Select(p => Pair(p.Name, p.GetValue(item)));
        }

        /// <summary>
        /// A PSObject whose properties read and write the object's own properties.
        /// </summary>
        public static PSObject ConvertToPsObject(this Object item)
        {
            var result = new PSObject();
            foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(item))
            {
                var propertyType = typeof(ActionProperty<>).MakeGenericType(descriptor.PropertyType);
                result.Properties.Add((PSPropertyInfo)Activator.CreateInstance(propertyType, descriptor, item));
            }
            return result;
        }

        /// <summary>
        /// The name under which a list shows its item at an index: the position counted from 1.
        /// </summary>
        public static String ExternalIndex(this Int32 index)
        {
            return (index + 1).ToString(CultureInfo.InvariantCulture);
        }

        public static Int32 InternalIndex(this String name)
        {
            return Int32.Parse(name, CultureInfo.InvariantCulture) - 1;
        }

        /// <summary>
        /// Inserts the unwrapped value; an index past the end appends, as happens when a move
        /// has removed its source from the same list before the copy is inserted.
        /// </summary>
        public static void InsertPsObject(this IList list, Int32 index, Object value)
        {
            list.Insert(Math.Min(index, list.Count), Utilities.UnwrapPsObject(value));
        }

        public static Boolean ContainsKey(this IDictionary dictionary, Object key)
        {
            return dictionary.Keys.Cast<Object>().Any(k => String.Equals(k.ToString(), key.ToString(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Joins a path and a child's name with the separator PowerShell uses on this platform.
        /// </summary>
        public static String Combine(String parentPath, String name)
        {
            return String.IsNullOrEmpty(name) ? parentPath : parentPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar + name;
        }

        private static KeyValuePair<String, T> Pair<T>(String key, T value)
        {
            return new KeyValuePair<String, T>(key, value);
        }
    }
}

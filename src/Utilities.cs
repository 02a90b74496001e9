using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Obrotro.GroupPolicy.DataModel;
using Obrotro.GroupPolicy.PsProvider.PathWalking;
using Obrotro.GroupPolicy.PsProvider.Properties;

namespace Obrotro.GroupPolicy.PsProvider
{
    /// <summary>
    /// Holds various utility methods.
    /// </summary>
    internal static class Utilities
    {
        /// <summary>
        /// Creates a PSObject instance with a "Name" and a "Value"
        /// properties. Optionally the object properties (not the it's own)
        /// are copied to the returned instance.
        /// </summary>
        /// <param name="obj">The object to wrap.</param>
        /// <param name="name">The value of the "Name" property of the returned instance.</param>
        /// <param name="copyProperties">Indicates whether the child object should not be wrapped
        /// further and instead added as direct properties of the result.</param>
        public static object CreateNamedObject(object obj, string name, bool copyProperties)
        {
            // When copyProperties is true the result carries Name and Value plus every public
            // non-indexed property of obj.
            Log.Tracer.TraceInformation($"Utilities.cs-20 {name} {copyProperties}");
            var result = new PSObject();
            result.Properties.Add(new PSNoteProperty("Name", name));
            result.Properties.Add(new PSNoteProperty("Value", obj));
            // A null obj has no type to reflect over, so only Name and Value are set.
            if (copyProperties == false || obj == null)
            {
                Log.Tracer.TraceExit("Utilities.cs-27");
                return result;
            }

            // "objSrc.Properties" cannot be used here since that seems to unwrap the PSObject
            // causing a subsequent "unwrap" call to unveil the inner properties.
            // This would break scenarios like "Get-Item Setting:\Setting\CancelBallon|Set-Item -Value $true"
            foreach (var property in obj.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0 && result.Properties[p.Name] == null))
            {
                // Properties named "Name" or "Value" are skipped above, so those two keep the
                // values given here.
                result.Properties.Add(new PSNoteProperty(property.Name, property.GetValue(obj, null)));
            }

            return result;
        }

        /// <summary>
        /// Wraps the specified object in a PSObject and attaches a property backed by the
        /// specified getter and setter. Strings and value types are stored in a "Value" property instead.
        /// </summary>
        /// <param name="obj">The object to wrap.</param>
        /// <param name="name">The name of the attached property.</param>
        /// <param name="getter">Getter function for the value.</param>
        /// <param name="setter">Setter function for the value.</param>
        public static PSObject AttachProperty<T>(object obj, string name, Func<T> getter, Action<T> setter)
        {
            Log.Tracer.TraceInformation("Utilities.cs-41 " + name);
            PSObject result;
            // Strings and value types are not wrapped directly; they go into a "Value" note
            // property so the attached property sits on a separate object.
            if (IsIgnoredType(obj.GetType()))
            {
                result = new PSObject();
                result.Properties.Add(new PSNoteProperty("Value", obj));
            }
            else
            {
                result = new PSObject(obj);
            }

            // Reads and writes through this property go to getter and setter rather than to a
            // stored copy.
            result.Properties.Add(new ActionProperty<T>(name, getter, setter));
            return result;
        }

        /// <summary>
        /// Converts the specified value to the destination type and return the result.
        /// </summary>
        public static T Convert<T>(object value)
        {
            return (T)Convert(typeof(T), value);
        }

        /// <summary>
        /// Converts the specified value to the destination type and return the result.
        /// </summary>
        public static object Convert(Type destination, object value)
        {
            Log.Tracer.TraceInformation("Utilities.cs-64");
            // Unwrapping comes first so the type checks below see the underlying object, and a
            // script block is run to produce its result.
            value = UnwrapPsObject(value);
            if (value == null)
            {
                Log.Tracer.TraceExit("Utilities.cs-69");
                return null;
            }

            // Already-compatible values, including subclasses, are returned unchanged.
            if (destination.IsInstanceOfType(value))
            {
                Log.Tracer.TraceExit("Utilities.cs-75");
                return value;
            }

            // Any non-null value converts to string through ToString without a converter.
            if (destination == typeof(string))
            {
                Log.Tracer.TraceExit("Utilities.cs-81");
                return value.ToString();
            }

            try
            {
                var converter = Container.EnumerationMap.GetConverter(destination);
                Log.Tracer.TraceExit("Utilities.cs-88");
                return converter.ConvertFrom(value);
            }
            catch (FormatException e)
            {
                Log.Tracer.TraceExit("Utilities.cs-93 $" + e.Message);

                // Since we mask exceptions related to bad enum conversions from the ADMX library, we
                // throw meaningful, actionable, exceptions for user instead.
                if (destination.IsEnum == false)
                {
                    // Non-enum format errors propagate with their original stack.
                    throw;
                }

                // Example: a value "Maybe" for an enum with members On and Off reports "On, Off"
                // as the allowed values.
                throw new FormatException(Resources.ErrorEnumConversionFailed(value.ToString(), destination.FullName, string.Join(", ", Enum.GetNames(destination))));
            }
        }

        /// <summary>
        /// Removes the PowerShell wrapper from the returned objects.
        /// </summary>
        public static object UnwrapPsObject(object value)
        {
            Log.Tracer.TraceInformation("Utilities.cs-106");
            if (value is ScriptBlock scriptBlock)
            {
                // Invoking runs the script block now; each result is stripped of its PSObject
                // wrapper.
                var results = scriptBlock.Invoke().Select(o => o.BaseObject).ToList();
                Log.Tracer.TraceExit("Utilities.cs-111");
                // One result is returned bare, while zero or several come back as an array, so
                // an empty block yields an empty array, not null.
                return results.Count == 1 ? results.First() : results.ToArray();
            }

            var psObject = value as PSObject;
            return psObject == null ? value : psObject.BaseObject;
        }

        /// <summary>
        /// Reduces the set of items as indicated by the specified query.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This methods removes the front portion of the queue and applies it as a query to the
        /// set of items. Simple queries like "*" or an empty string select all items.
        /// Wildcard queries are used to select a subset of items. A query that exactly names one
        /// of the hidden files yields an empty result.
        /// </para>
        /// <para>
        /// If the above filtering does not produce any result, an exception is thrown. Which exception
        /// is thrown depends on how many path elements remain in the queue.
        /// </para>
        /// </remarks>
        /// <exception cref="FileNotFoundException">Thrown when the filtered set of files is empty
        /// on applying the specified query.</exception>
        /// <exception cref="DirectoryNotFoundException">Thrown when the queue still has more than 1 element
        /// and filtering yields no result.</exception>
        public static IEnumerable<T> Filter<T>(Queue<string> path, IEnumerable<KeyValuePair<string, T>> items, params string[] hiddenFiles) where T : class
        {
            Log.Tracer.TraceInformation("Utilities.cs-121");
            // Consumes exactly one path element; callers see the queue shortened by one even when
            // this method throws.
            var filter = path.Dequeue();

            // Materialized once so the enumerable is not re-evaluated by each of the lookups
            // below.
            items = items.ToList();
            // Both an empty element and "*" select every item, in the original order.
            if (string.IsNullOrEmpty(filter) || filter == "*")
            {
                Log.Tracer.TraceExit("Utilities.cs-127 " + (filter??string.Empty));
                return items.Select(p=>p.Value).ToArray();
            }

            if (WildcardPattern.ContainsWildcardCharacters(filter))
            {
                try
                {
                    // Matching is case-insensitive, so "cancel*" matches a key such as
                    // "CancelBallon".
                    var pattern = new WildcardPattern(filter, WildcardOptions.Compiled | WildcardOptions.IgnoreCase);
                    return items.Where(p => pattern.IsMatch(p.Key)).Select(p => p.Value).ToArray();
                }
                catch (WildcardPatternException e)
                {
                    // An invalid pattern falls through to the exact-name lookup below instead of
                    // failing.
                    Log.Tracer.TraceInformation("Utilities.cs-140 " + e.Message);
                    // if the wildcard pattern was invalid, try the pattern as a normal string
                }
            }

            // A key that matches but maps to a null value is treated the same as no match.
            var result = items.FirstOrDefault(p => p.Key.Equals(filter, StringComparison.OrdinalIgnoreCase)).Value;
            if (result != null)
            {
                Log.Tracer.TraceExit("Utilities.cs-150");
                return new[] {result};
            }

            // A name listed in hiddenFiles yields an empty result rather than an error, so a
            // hidden item can be addressed without being listed.
            if (hiddenFiles.Any(s => s.Equals(filter, StringComparison.OrdinalIgnoreCase)) == false)
            {
                Log.Tracer.TraceExit("Utilities.cs-157");
                // The queue was already dequeued, so any remaining element means the missing
                // name sits in the middle of the path; otherwise it is treated as a missing leaf.
                throw (path.Count() > 0) ? new DirectoryNotFoundException() : (Exception)new FileNotFoundException();
            }

            return new T[] {};
        }

        /// <summary>
        /// Processes the argument file based on whether it represents an External object or not.
        /// </summary>
        /// <remarks>
        /// <para>
        /// If the target of this provider is the External form, then the "external" object is used.
        /// Otherwise, the ModelObject is used. The visitor is then fed the object and eventual processing takes place.
        /// </para>
        /// <para>
        /// The effect of this method is that the provider and visitor always work on the external form of the object.
        /// </para>
        /// </remarks>
        /// <typeparam name="T">Type of model object</typeparam>
        /// <typeparam name="U">Type of external object</typeparam>
        /// <param name="parentPath">The parent path.</param>
        /// <param name="name">Name of the object</param>
        /// <param name="visitor">The visitor object</param>
        /// <param name="modelObject">The model object</param>
        /// <param name="externalForm">The External form of the model object</param>
        public static void Process<T, U>(string parentPath, string name, ModelVisitor visitor, T modelObject, U externalForm)
        {
            Log.Tracer.TraceInformation("Utilities.cs-166 " + parentPath + " " + name);
            Process(parentPath, name, visitor, modelObject, () => externalForm);
        }

        /// <summary>
        /// Processes the argument file based on whether it represents an External object or not.
        /// </summary>
        /// <remarks>
        /// <para>
        /// If the target of this provider is the External form, then the "external" object is used.
        /// Otherwise, the ModelObject is used. The visitor is then fed the object and eventual processing takes place.
        /// </para>
        /// <para>
        /// The effect of this method is that the provider and visitor always work on the external form of the object.
        /// </para>
        /// </remarks>
        /// <typeparam name="T">Type of model object</typeparam>
        /// <typeparam name="U">Type of external object</typeparam>
        /// <param name="parentPath">The parent path.</param>
        /// <param name="name">Name of the object</param>
        /// <param name="visitor">The visitor object</param>
        /// <param name="modelObject">The model object</param>
        /// <param name="externalForm">The External form of the model object</param>
        public static void Process<T, U>(string parentPath, string name, ModelVisitor visitor, T modelObject, Func<U> externalForm)
        {
            Log.Tracer.TraceInformation("Utilities.cs-172 " + parentPath + " " + name);
            // externalForm is a function so the external object is only built when the visitor
            // targets it.
            if (visitor.Target == ResolvePathTarget.ExternalObject)
            {
                visitor.Process(parentPath, name, externalForm());
            }
            else
            {
                visitor.Process(parentPath, name, modelObject);
            }
        }

        /// <summary>
        /// Resolves the child path based on the child type.
        /// </summary>
        /// <param name="child">The child object.</param>
        /// <param name="external">External form of the object, to be used if provider is for external form.</param>
        /// <param name="parentPath">The parent path.</param>
        /// <param name="name">Name of the object</param>
        /// <param name="path">The queue contains the path split as "/" separated elements.</param>
        /// <param name="visitor">An object that implements <see cref="ModelVisitor"/>.</param>
        public static void ResolveUnknownObject(object child, object external, string parentPath, string name, Queue<string> path, ModelVisitor visitor)
        {
            Log.Tracer.TraceInformation("Utilities.cs-185 " + parentPath + " " + name);
            // Dictionaries are tested before lists; a type implementing both is walked as a
            // dictionary.
            if (child is IDictionary)
            {
                (child as IDictionary).ResolvePath(parentPath, name, path, visitor);
                Log.Tracer.TraceExit("Utilities.cs-190");
            }
            else if (child is IList)
            {
                (child as IList).ResolvePath(parentPath, name, path, visitor);
                Log.Tracer.TraceExit("Utilities.cs-198");
            }
            else
            {
                // Anything neither dictionary nor list is treated as a setting item together with
                // its external form.
                child.ResolveSettingItem(external, parentPath, name, path, visitor);
            }
        }

        public static bool IsIgnoredType(Type t)
        {
            // Strings are reference types, so they are listed explicitly beside value types.
            return t == typeof(string) || t.IsValueType;
        }

        public static string GetDirectoryName(string path)
        {
            Log.Tracer.TraceInformation("Utilities.cs-218 " + path);
            if (path == null)
            {
                return null;
            }

            // Both separators count, so "a/b\c" gives "a/b" and "a\b/c" gives "a\b".
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            if (path.IndexOfAny(separators) < 0)
            {
                // A path without any separator has an empty parent, not null; only a null path
                // returns null.
                return string.Empty;
            }

            return path.Substring(0, path.LastIndexOfAny(separators));
        }
    }
}

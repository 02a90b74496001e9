using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Diagnostics.Tracing;
using Obrotro.GroupPolicy.PsProvider.PathWalking;
using Obrotro.GroupPolicy.PsProvider.Properties;

namespace Obrotro.GroupPolicy.PsProvider.Copy
{
    /// <summary>
    /// A handler for copying from one IDictionary to another
    /// </summary>
    /// <remarks>
    /// This is somewhat complicated because there are various ways in which 
    /// its children can relate to its parent. For example, some GPOs store
    /// their policies as Dictionary&lt;Name,Value&gt;, while ObjectHelpers, for example,
    /// stores as Dictionary&lt;Name,Dictionary&lt;Name,Value&gt;&gt;. Direct copies
    /// are easy but trying to copy one directly into the other is harder.
    /// </remarks>
    internal class DictionaryCopy : CopyHandler<IDictionary, object>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context">The copy state container</param>
        public DictionaryCopy(CopyContext context) 
            : base(context)
        {
            
        }
        /// <summary>
        /// Verify the collision rules - usually, simply that this name doesn't already exist, unless forced
        /// </summary>
        /// <param name="source">The source dictionary</param>
        /// <param name="child">The child from which to copy</param>
        /// <param name="newName">The new name for the child</param>
        /// <param name="newParent">The destination parent</param>
        /// <returns>True if there was no collision</returns>
        protected override bool ValidateChild(IDictionary source, object child, object newName, IDictionary newParent)
        {
            Log.Tracer.TraceEntry("DictionaryCopy.cs-20");
            // Runs before the duplicate check in Copy, so without Force a clash stops the whole
            // operation here. With Force, Copy then deletes the existing entry so the Add in
            // Create does not throw.
            if (newParent.ContainsKey(newName) && !Context.Provider.Force)
            {
                ErrorItemExists(Context.DestinationPath);
                return false;
            }

            Log.Tracer.TraceExit("DictionaryCopy.cs-26");
            return true;
        }
        /// <summary>
        /// The default name is the key under which the child is stored
        /// </summary>
        /// <param name="parent">The parent container without a name</param>
        /// <param name="child">The child to copy</param>
        /// <returns>The name to use</returns>
        protected override object DefaultChildName(IDictionary parent, object child)
        {
            // The child is stored under its key in the source, not in the destination passed here.
            return KeyFor((IDictionary)Context.Provider.GetMatchingObject(Utilities.GetDirectoryName(Context.SourcePath)), child);
        }
        /// <summary>
        /// Simply the values of the dictionary
        /// </summary>
        /// <param name="parent">The container for which to get children</param>
        /// <returns>Its children</returns>
        protected override IEnumerable<object> GetChildren(IDictionary parent)
        {
            // Children are values, so names must be recovered by reverse lookup through KeyFor.
            return parent.Values.Cast<object>();
        }
        /// <summary>
        /// The name of a child is the key under which it is stored
        /// </summary>
        /// <param name="parent">The parent from which to copy the child</param>
        /// <param name="child">The child in question</param>
        /// <returns>Its name</returns>
        protected override string GetChildName(IDictionary parent, object child)
        {
            return (KeyFor(parent, child).ToString());
        }
        /// <summary>
        /// Remove the child from the dictionary in the case of a move operation
        /// </summary>
        /// <param name="parent">The parent dictionary</param>
        /// <param name="toDelete">The child to remove</param>
        protected override void Delete(IDictionary parent, object toDelete)
        {
            parent.Remove(KeyFor(parent, toDelete));
        }
        /// <summary>
        /// Create a child
        /// </summary>
        /// <param name="child">The source child</param>
        /// <param name="newParent">The parent into which to copy them</param>
        /// <param name="newName">The name to place the child under</param>
        /// <returns></returns>
        protected override IEnumerable<object> Create(object child, IDictionary newParent, object newName)
        {
            Log.Tracer.TraceInformation("DictionaryCopy.cs-52");
            // Cloning keeps source and destination from sharing one mutable value. Values that
            // cannot be cloned are added by reference.
            var cloneable = child as System.ICloneable;
            if (cloneable != null)
            {
                child = cloneable.Clone();
            }

            // For a generic dictionary the name, which is a path string, is converted to the real
            // key type. Non-generic dictionaries take the name as given.
            var keyType = newParent.GetType().GetGenericArguments().FirstOrDefault();

            object key = keyType == null ? newName : Utilities.Convert(keyType, newName);

            // Add throws if the key exists, which is why the collision is resolved beforehand.
            newParent.Add(key, child);

            yield return child;
        }
        /// <summary>
        /// Just returns the object
        /// </summary>
        /// <param name="created">The object that we created, as the result of copying a child into a new place</param>
        /// <returns>The same object</returns>
        protected override object ConvertToExternalForm(object created)
        {
            return created;
        }

        /// <summary>
        /// A routine which walks dictionary items to locate the key based on its value
        /// </summary>
        /// <param name="parent">The parent</param>
        /// <param name="child">The child</param>
        /// <returns>The item whose key has the specified value</returns>
        private static object KeyFor(IDictionary parent, object child)
        {
            // Equals, not reference equality, so that boxed value types match too. Single throws
            // when no entry holds this value, or when two keys hold equal values.
            return parent.Keys.Cast<object>().Single(k => Equals(parent[k], child));
        }
    }
}

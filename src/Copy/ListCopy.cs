using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obrotro.Diagnostics.Tracing;
using Obrotro.GroupPolicy.PsProvider.PathWalking;

namespace Obrotro.GroupPolicy.PsProvider.Copy
{
    /// <summary>
    /// A handler for copying values from one IList to another
    /// </summary>
    /// <remarks>
    /// This is somewhat complicated by the fact that lists don't have names,
    /// so we need to rely on the positions within the list to address.
    /// Instead of overwriting (in the no-Append case) we insert at the specified 
    /// place in the list so no data is lost
    /// </remarks>
    internal class ListCopy : CopyHandler<IList, object>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context">The copy state container</param>
        public ListCopy(CopyContext context)
            : base(context)
        {
        }
        /// <summary>
        /// Without an explicit name, the child goes after the end of the list
        /// </summary>
        /// <param name="parent">The list into which we are trying to copy</param>
        /// <param name="child">The child that we are copying</param>
        /// <returns>The name to use under</returns>
        protected override object DefaultChildName(IList parent, object child)
        {
            // The default name is the external form of Count, which means appending after the last
            // item.
            return parent.Count.ExternalIndex();
        }
        /// <summary>
        /// The new name must be a position counted from 1. A move deletes its source before
        /// Create inserts the copy, so a name that cannot be inserted would lose the item.
        /// </summary>
        protected override bool ValidateChild(IList source, object child, object newName, IList newParent)
        {
            if (int.TryParse(newName.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var position) && position > 0)
            {
                return true;
            }

            ErrorInvalidDestination(Context.SourcePath, Context.DestinationPath, null);
            return false;
        }
        /// <summary>
        /// Duplicates are OK in our list implementation. This differs from DictionaryCopy
        /// </summary>
        protected override bool CheckForDuplicates
        {
            // Duplicate checks would look items up by index names, which do not identify values,
            // so they are disabled.
            get { return false; }
        }
        /// <summary>
        /// Convert the list to simply an enumerable of its objects
        /// </summary>
        /// <param name="parent">The parent to convert</param>
        /// <returns>As described</returns>
        protected override IEnumerable<object> GetChildren(IList parent)
        {
            return parent.Cast<object>();
        }
        /// <summary>
        /// Return the names encoded in the path for this child
        /// </summary>
        /// <param name="parent">The list container</param>
        /// <param name="child">The child inside</param>
        /// <returns>The name externally used</returns>
        protected override string GetChildName(IList parent, object child)
        {
            // IndexOf finds the first equal element, so duplicate values all report the first
            // one's position.
            return parent.IndexOf(child).ExternalIndex();
        }
        /// <summary>
        /// Remove the child from its collection
        /// </summary>
        /// <param name="parent">The container from which to remove it</param>
        /// <param name="toDelete">The child to remove</param>
        protected override void Delete(IList parent, object toDelete)
        {
            // Removes the first equal element, which may not be the one copied when values repeat.
            parent.Remove(toDelete);
        }
        /// <summary>
        /// Copy from the child into a new location
        /// </summary>
        /// <param name="child">The child to copy</param>
        /// <param name="newParent">The new parent</param>
        /// <param name="newName">The new name</param>
        /// <returns></returns>
        protected override IEnumerable<object> Create(object child, IList newParent, object newName)
        {
            Log.Tracer.TraceInformation($"ListCopy.cs-41 {newName}");

            var cloneable = child as System.ICloneable;

            if (cloneable != null)
            {
                child = cloneable.Clone();
            }

            // The external index is converted to an internal one and inserted, shifting later
            // items rather than overwriting them.
            newParent.InsertPsObject(newName.ToString().InternalIndex(), child);

            yield return child;
        }
        /// <summary>
        /// This is simply the original item - no magic needed.
        /// </summary>
        /// <param name="created">The child we created, based on copying a child from another place</param>
        /// <returns>The same object</returns>
        protected override object ConvertToExternalForm(object created)
        {
            return created;
        }
    }
}

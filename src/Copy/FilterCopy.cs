using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Obrotro.GroupPolicy.DataModel.Filter;

using Obrotro.Diagnostics.Tracing;
using Obrotro.GroupPolicy.PsProvider.PathWalking;
using Obrotro.GroupPolicy.PsProvider.Properties;

namespace Obrotro.GroupPolicy.PsProvider.Copy
{
    /// <summary>
    /// Handle copying Filter definitions from one location to another
    /// </summary>
    internal class FilterCopy : CopyHandler<FilterCollection, FilterNode>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context">State container for copy operations</param>
        public FilterCopy(CopyContext context)           
            : base(context)
        {
        }
        /// <summary>
        /// Verify that these filter types may be combined in these ways
        /// </summary>
        /// <param name="source">The source container of source</param>
        /// <param name="child">The child in question</param>
        /// <param name="newName">The new name for the child</param>
        /// <param name="newParent">The new parent container</param>
        /// <returns></returns>
        protected override bool ValidateChild(
            FilterCollection source, 
            FilterNode child, 
            object newName, 
            FilterCollection newParent)
        {
            // Only filter types this collection offers are accepted. Otherwise a non-terminating
            // error is written and the copy stops.
            if (!newParent.AvailableFilters.Select(a=>a.Name).Contains(child.Definition.Name))
            {
                Context.Provider.WriteError(new ErrorRecord(
                    new System.ArgumentException(Resources.ErrorCopyInvalidFilterType(child.Definition.LocalizedName)),
                    "InvalidFilterType",
                    ErrorCategory.InvalidArgument,
                    child.Filter));
                Log.Tracer.TraceInformation("FilterCopy.cs-26");
                return false;
            }

            Log.Tracer.TraceInformation("FilterCopy.cs-30");
            return true;
        }
        /// <summary>
        /// As a Filter collection is itself an IEnumerable, simply return the parent itself.
        /// </summary>
        /// <param name="parent">The parent of the child containers</param>
        /// <returns>The child containers</returns>
        protected override IEnumerable<FilterNode> GetChildren(FilterCollection parent)
        {
            return parent;
        }
        /// <summary>
        /// Grab the name of the child from its filter
        /// </summary>
        /// <param name="parent">The parent (ignored)</param>
        /// <param name="child">The child for which we want a name</param>
        /// <returns>The filter name inside the child</returns>
        protected override string GetChildName(FilterCollection parent, FilterNode child)
        {
            return (child.Filter.Name);
        }
        /// <summary>
        /// Remove the child from its collection
        /// </summary>
        /// <param name="parent">The container from which to remove it</param>
        /// <param name="toDelete">The child to remove</param>
        protected override void Delete(FilterCollection parent, FilterNode toDelete)
        {
            parent.Remove(toDelete);
        }
        /// <summary>
        /// Create a child from a source child into a new parent, and give it a new name
        /// </summary>
        /// <param name="child">The child from which to clone</param>
        /// <param name="newParent">The new parent into which to copy it</param>
        /// <param name="newName">The name to rename its filter</param>
        /// <returns>An enumerable containing the created child</returns>
        protected override IEnumerable<FilterNode> Create(FilterNode child, FilterCollection newParent, object newName)
        {
            Log.Tracer.TraceInformation("FilterCopy.cs-51");
            // BeginEdit supplies the copy that is renamed and added, leaving the source filter's
            // name unchanged.
            var cloned = child.BeginEdit();
            cloned.Filter.Name = newName.ToString();
            // The filter, not the node, is what gets stored.
            newParent.Add(cloned.Filter);
            yield return cloned;
        }
        /// <summary>
        /// Erase the underlying concrete form that C# sees, and make the PowerShell bindings
        /// have their 'magic' happen and get the right paths in place.
        /// </summary>
        /// <param name="created">The child that was created in Create()</param>
        /// <returns>The same, wrappered with PSObject</returns>
        protected override object ConvertToExternalForm(FilterNode created)
        {
            // Wrapped as a PSObject so PowerShell output carries the expected properties and path.
            return created.Filter.ConvertToPsObject();
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Obrotro.Diagnostics.Tracing;
using Obrotro.GroupPolicy.DataModel.Filter;
using Obrotro.GroupPolicy.PsProvider.PathWalking;
using Obrotro.GroupPolicy.PsProvider.Properties;

namespace Obrotro.GroupPolicy.PsProvider.Copy
{
    /// <summary>
    /// Concrete implementation of a copier for filters grouped by filter type.
    /// </summary>
    /// <remarks>
    /// The filters of a filter type live in the collection shared by all types,
    /// so items are added to and removed from that parent collection.
    /// </remarks>
    internal class FilterTypeCopy : CopyHandler<FilterType, FilterNode>
    {
        public FilterTypeCopy(CopyContext context) 
            : base(context)
        {
        }

        // The destination filter type must match the definition of the filter being copied
        protected override bool ValidateChild(FilterType source, FilterNode child, object newName, FilterType newParent)
        {
            // A filter cannot be moved between types: the destination type must be the filter's
            // own definition.
            if (newParent.Attribute.Name != child.Definition.Name)
            {
                Context.Provider.WriteError(new ErrorRecord(
                    new System.ArgumentException(Resources.ErrorCopyInvalidFilterType(child.Definition.LocalizedName)),
                    "InvalidFilterType",
                    ErrorCategory.InvalidArgument,
                    child.Filter));
                Log.Tracer.TraceInformation("FilterCopy.cs-80");
                return false;
            }

            Log.Tracer.TraceInformation("FilterCopy.cs-84");
            return true;
        }

        protected override IEnumerable<FilterNode> GetChildren(FilterType parent)
        {
            return parent.Nodes;
        }

        protected override string GetChildName(FilterType parent, FilterNode child)
        {
            return (child.Filter.Name);
        }

        protected override void Delete(FilterType parent, FilterNode toDelete)
        {
            // A filter type holds no storage of its own. Removal goes through the collection
            // shared by all types.
            parent.ParentCollection.Remove(toDelete);
        }

        protected override IEnumerable<FilterNode> Create(FilterNode child, FilterType newParent, object newName)
        {
            Log.Tracer.TraceInformation("FilterCopy.cs-105");
            var cloned = child.BeginEdit();
            cloned.Filter.Name = newName.ToString();
            // Added to the shared collection, and so it appears under its type's nodes.
            newParent.ParentCollection.Add(cloned.Filter);
            yield return cloned;
        }
        protected override object ConvertToExternalForm(FilterNode created)
        {
            return created.Filter.ConvertToPsObject();
        }
    }
}

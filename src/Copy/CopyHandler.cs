using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Obrotro.GroupPolicy.DataModel;
using Obrotro.Diagnostics.Tracing;
using Obrotro.GroupPolicy.PsProvider.Properties;

namespace Obrotro.GroupPolicy.PsProvider.Copy
{
    /// <summary>
    /// Abstract class for deriving copy and move operations
    /// </summary>
    /// <typeparam name="TParent">The exact type of the parent container</typeparam>
    /// <typeparam name="TChild">The exact type of the child container</typeparam>
    internal abstract class CopyHandler<TParent, TChild> where TParent : class where TChild : class
    {
        #region Abstract Functions

        /// <summary>
        /// Get the (exact) children of the parent to copy
        /// </summary>
        /// <param name="parent">The parent for which to get children</param>
        /// <returns>The container children</returns>
        protected abstract IEnumerable<TChild> GetChildren(TParent parent);
        /// <summary>
        /// Get the name of the specified child
        /// </summary>
        /// <param name="parent">The parent of the child</param>
        /// <param name="child">The child for which to get the path name</param>
        /// <returns>The path name for the child</returns>
        protected abstract string GetChildName(TParent parent, TChild child);
        /// <summary>
        /// In the case of a move, remove this object from the parent container
        /// </summary>
        /// <param name="parent">The container of the child</param>
        /// <param name="toDelete">The child to remove from the container</param>
        protected abstract void Delete(TParent parent, TChild toDelete);
        /// <summary>
        /// Actually perform the copy
        /// </summary>
        /// <param name="child">The child to copy to the parent</param>
        /// <param name="newParent">The parent to copy to</param>
        /// <param name="newName">The name to put in the parent</param>
        /// <returns>An enumerable of child(ren) which ended up being created</returns>
        /// <remarks>This nested enumeration is because, for example, a path can match several objects</remarks>
        protected abstract IEnumerable<TChild> Create(TChild child, TParent newParent, object newName);
        /// <summary>
        /// Convert the created object to its external form. Usually means returning the object
        /// but some need a PSObject to properly report back.
        /// </summary>
        /// <param name="created">The child that was created</param>
        /// <returns>The external form of the object</returns>
        protected abstract object ConvertToExternalForm(TChild created);

        #endregion 

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context">State information for carrying out the copy operation</param>
        protected CopyHandler(CopyContext context)
        {
            Context = context;
        }
        /// <summary>
        /// An entry point for copying children from one location to another
        /// </summary>
        /// <param name="parent">The parent container of 'this'</param>
        /// <param name="parentPath">The path of the parent</param>
        /// <returns></returns>
        public bool Copy(TParent parent, string parentPath)
        {
            Log.Tracer.TraceEntry("CopyHandler.cs-30 " + parentPath);

            // Resolved once per call and reused for every matching child.
            var dest = new CopyDestination<TParent, TChild>(Context);
            if (dest.DestinationParent == null)
            {
                // This throws a terminating error, so the return below is only reached if that
                // call returns normally.
                ErrorInvalidDestination(parentPath, Context.DestinationPath, Context.SourcePath);
                Log.Tracer.TraceExit("CopyHandler.cs-38");
                return false;
            }

            if (!ValidateDestination(parent, dest.DestinationParent))
            {
                Log.Tracer.TraceExit("CopyHandler.cs-44");
                return false;
            }

            // Materialized before the loop because Create and Delete change the parent's contents,
            // which would break a live enumeration.
            var matchingChildren = GetChildren(parent)
                .Select(child => new { child, name = GetChildName(parent, child) })
                .Where(a => Context.Pattern.IsMatch(a.name))
                .Where(a => Context.Visitor.AcceptItem(parentPath, a.name))
                .Select(a => a.child)
                .ToArray();

            var newItems = false;

            foreach (var child in matchingChildren)
            {
                // e.g. in "copy hklm\A para*\file7 HKCU:\New\Container", we'll only get into here once
                // (i.e. we'll only handle one match from file7 because that's not a pattern)
                // and  "move hklm\A * hklm\B" we may have some object, with its children in a list, or with
                // nLevels of additional indirection
                var destName = dest.DestinationFileName ?? DefaultChildName(dest.DestinationParent, child);
                // Returns at the first invalid child. Children already copied (and, for a move,
                // deleted) stay as they are.
                if (!ValidateChild(parent, child, destName, dest.DestinationParent))
                {
                    Log.Tracer.TraceExit("CopyHandler.cs-63");
                    return false;
                }

                if (CheckForDuplicates)
                {
                    // ExactMatch takes priority. Otherwise the match ignores case, and
                    // SingleOrDefault throws if the destination already holds two children whose
                    // names match.
                    var sameName = dest.ExactMatch ??
                                   GetChildren(dest.DestinationParent)
                                       .SingleOrDefault(c => GetChildName(dest.DestinationParent, c)
                                           .Equals(destName.ToString(), System.StringComparison.OrdinalIgnoreCase));

                    // Without Force the clash is left to the handler's ValidateChild, which ran
                    // above.
                    if (sameName != null && Context.Provider.Force)
                    {
                        Delete(dest.DestinationParent, sameName);
                    }
                }

                // copy the one child to where we want to go
                var actualCreated = Create(child, dest.DestinationParent, destName);
                newItems = true;

                if (Context.Move)
                {
                    // Happens before the created items are enumerated. For a list, removing from
                    // the same list shifts the indices used for naming.
                    Delete(parent, child);
                }

                foreach (var created in actualCreated)
                {
                    var path = Path.Combine(dest.DestinationParentPath, GetChildName(dest.DestinationParent, created));
                    Context.Provider.WriteItemObject(ConvertToExternalForm(created), path, Context.Provider.IsContainer(path));
                }
            }
            // if we only copied, the old location is unchanged, so we don't need to track it any more
            if (!Context.Move)
            {
                // The source of a plain copy is unchanged, so it no longer needs to be tracked as
                // visited.
                Context.Visitor.VisitedScopes.Remove(parentPath);
            }
            // but we do want to track the new location(s)
            if (newItems)
            {
                // Recorded so the new destination is tracked as visited, even when it is the same
                // scope as the source.
                IScope newParent = Context.Provider.ScopeOf(dest.DestinationParentPath);
                Context.Visitor.VisitedScopes[dest.DestinationParentPath] = newParent;
            }

            Log.Tracer.TraceExit($"CopyHandler.cs-106 {newItems}");
            return newItems;
        }
        /// <summary>
        /// Verify that this set of children may be copied into this destination container
        /// </summary>
        /// <param name="source">The parent of the children</param>
        /// <param name="dest">The container that's trying to receive them</param>
        /// <returns>True if we can proceed with the copy</returns>
        protected virtual bool ValidateDestination(TParent source, TParent dest)
        {
            return true;
        }
        /// <summary>
        /// Verify for this child that it can be placed in these containers
        /// </summary>
        /// <param name="source">The parent of the child</param>
        /// <param name="child">The child itself</param>
        /// <param name="newName">The new name for the child</param>
        /// <param name="newParent">The new parent container for the child</param>
        /// <returns>True if this is a valid combination of child and containers</returns>
        protected virtual bool ValidateChild(TParent source, TChild child, object newName, TParent newParent)
        {
            return true;
        }
        /// <summary>
        /// Provide the name to use for copy operations that have no explicit name
        /// </summary>
        /// <param name="parent">The parent containing the child</param>
        /// <param name="child">The child in question</param>
        /// <returns>The default name</returns>
        protected virtual object DefaultChildName(TParent parent, TChild child)
        {
            Log.Tracer.TraceInformation("CopyHandler.cs-156");
            return GetChildName(parent, child);
        }
        /// <summary>
        /// Whether we (i.e. child containers) allow naming collisions or not.
        /// If a list, then we only differentiate by position, not semantic index.
        /// </summary>
        protected virtual bool CheckForDuplicates
        {
            get { return true; }
        }
        /// <summary>
        /// The context for this copy operation
        /// </summary>
        protected CopyContext Context
        {
            get;
        }
        /// <summary>
        /// Make a complete error message for an invalid destination
        /// and tell the user about it
        /// </summary>
        /// <param name="sourcePath">The full source path</param>
        /// <param name="destinationPath">The full destination path</param>
        /// <param name="inputPath">The original part of the path with wildcards</param>
        protected void ErrorInvalidDestination(string sourcePath, string destinationPath, string inputPath)
        {
            Log.Tracer.TraceError("CopyHandler.cs-175 " + sourcePath + " " + destinationPath + " " + inputPath);
            Context.Provider.ThrowTerminatingError(new ErrorRecord(
                new System.ArgumentException(Resources.ErrorCopyInvalidDestination(Path.Combine(sourcePath, Path.GetFileName(inputPath ?? string.Empty)), destinationPath)),
                "ErrorInvalidDestination",
                ErrorCategory.InvalidArgument,
                destinationPath));
        }
        /// <summary>
        /// Report a naming collision
        /// </summary>
        /// <param name="destinationPath">The destination path name</param>
        protected void ErrorItemExists(string destinationPath)
        {
            Log.Tracer.TraceError("CopyHandler.cs-186 " + destinationPath);
            Context.Provider.WriteError(new ErrorRecord(
                new System.ArgumentException(Resources.ErrorCopyDestinationExists(destinationPath)),
                "ErrorItemExists",
                ErrorCategory.InvalidArgument,
                destinationPath));
        }
    }
}

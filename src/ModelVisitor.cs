using System;
using System.Collections.Generic;
using Obrotro.GroupPolicy.DataModel;

namespace Obrotro.GroupPolicy.PsProvider
{
    /// <summary>
    /// Which form of an item a path walk hands to its visitor.
    /// </summary>
    public enum ResolvePathTarget
    {
        /// <summary>The form shown to scripts, e.g. a PSObject of live properties.</summary>
        ExternalObject,
        /// <summary>The data model's own object.</summary>
        ModelObject
    }

    /// <summary>
    /// Receives every item that a path walk reaches, and notes the scope each was found in so that
    /// the scopes a change touched can be saved.
    /// </summary>
    public class ModelVisitor
    {
        private readonly Action<String, Object> _process;

        public ModelVisitor(ResolvePathTarget target, Action<String, Object> process)
        {
            Target = target;
            _process = process;
        }

        public ResolvePathTarget Target { get; }

        public VersionToken SupportedVersions { get; set; }

        public Boolean AutoWriteBack { get; set; }

        /// <summary>
        /// The scope the walk is in at present; null at the drive's root.
        /// </summary>
        public IScope Scope { get; set; }

        /// <summary>
        /// The path of each item processed, to the scope it belongs to.
        /// </summary>
        public IDictionary<String, IScope> VisitedScopes { get; } = new Dictionary<String, IScope>(StringComparer.OrdinalIgnoreCase);

        public void Process(String parentPath, String name, Object item)
        {
            var path = PathWalking.PathWalker.Combine(parentPath, name);
            if (Scope != null)
            {
                VisitedScopes[path] = Scope;
            }
            _process(path, item);
        }

        public Boolean AcceptItem(String parentPath, String name)
        {
            return true;
        }
    }
}

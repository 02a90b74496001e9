using System.IO;
using System.Management.Automation;
using Obrotro.Diagnostics.Tracing;
using Obrotro.GroupPolicy.DataModel;

namespace Obrotro.GroupPolicy.PsProvider.Copy
{
    /// <summary>
    /// A value for passing through to CopyHandler implementations
    /// </summary>
    internal class CopyContext
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="provider">The PS Provider shim</param>
        /// <param name="visitor">The visitor that walks the Path</param>
        /// <param name="source">The entire source path</param>
        /// <param name="dest">The entire destination path</param>
        /// <param name="move">Whether this is a move op, not a copy op</param>
        public CopyContext(Provider provider, ModelVisitor visitor, string source, string dest, bool move)
        {
            Log.Tracer.TraceInformation($"CopyContext.cs-18 {source} {dest} {move}");
            Provider = provider;
            Visitor = visitor;
            SourcePath = source;
            DestinationPath = dest;
            Move = move;
            // Only the last path segment becomes the wildcard. For example, source "A:\Pol\Set*"
            // matches children named like "Set*", ignoring case. Compiled since it is tested
            // against every child.
            Pattern = new WildcardPattern(Path.GetFileName(source), WildcardOptions.Compiled | WildcardOptions.IgnoreCase);
        }
        /// <summary>
        /// Get the PS Provider shim
        /// </summary>
        public Provider Provider { get; private set; }
        /// <summary>
        /// Get the visitor
        /// </summary>
        public ModelVisitor Visitor { get; private set; }
        /// <summary>
        /// Get the source path
        /// </summary>
        public string SourcePath { get; private set; }
        /// <summary>
        /// Get the destination path
        /// </summary>
        public string DestinationPath { get; private set; }
        /// <summary>
        /// Get the wildcard pattern from the source path
        /// </summary>
        public WildcardPattern Pattern { get; private set; }
        /// <summary>
        /// Get whether copy or move
        /// </summary>
        public bool Move { get; private set; }
    }
}

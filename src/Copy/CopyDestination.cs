using System;
using System.IO;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.GroupPolicy.PsProvider.Copy
{
    /// <summary>
    /// Data class for encapsulating the destination path information
    /// </summary>
    /// <typeparam name="TParent">The exact type of the parent container</typeparam>
    /// <typeparam name="TChild">The exact type of the child container</typeparam>
    internal class CopyDestination<TParent, TChild> where TParent : class where TChild : class
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context">The overall copy context</param>
        public CopyDestination(CopyContext context)
        {
            Log.Tracer.TraceEntry("CopyDestination.cs-18");
            try
            {
                // Deal with it either being a list, or a complete object
                var destination = context.Provider.GetMatchingObject(context.DestinationPath);
                // When the destination resolves to a container, the copy lands inside it under
                // each child's own name, so no file name is kept.
                DestinationParent = destination as TParent;

                if (DestinationParent != null)
                {
                    DestinationParentPath = context.DestinationPath;
                    DestinationFileName = null;
                    Log.Tracer.TraceExit("CopyDestination.cs-30");
                    return;
                }

                // Otherwise the destination may name an existing child, which becomes ExactMatch
                // and is the one overwritten under Force. The parent is then resolved from the
                // path's directory below.
                ExactMatch = destination as TChild;
            }
            catch (FileNotFoundException ex)
            {
                // A missing destination is normal: it names a new item, so resolution continues
                // with its parent directory.
                Log.Tracer.TraceInformation("CopyDestination.cs-40 " + ex.Message);
            }
            try
            {
                // Path.GetDirectoryName rejects some provider paths, such as ones with a drive
                // prefix like "Foo:", which the fallback handles.
                DestinationParentPath = Path.GetDirectoryName(context.DestinationPath);
            }
            catch (ArgumentException ex)
            {
                Log.Tracer.TraceInformation("CopyDestination.cs-52 " + ex.Message);
                DestinationParentPath = GetDirectoryName(context, context.DestinationPath);
            }

            DestinationFileName = Path.GetFileName(context.DestinationPath);
            // Null when the parent is missing or of the wrong type. Copy reports that as an
            // invalid destination.
            DestinationParent = context.Provider.GetMatchingObject(DestinationParentPath) as TParent;
        }
        #region GetDirectoryName()

        /// <summary>
        /// Similar to the built-in GetDirectoryName, this one is permissive in that
        /// it allows e.g. "Foo:" to be the parent of "Foo:\Bar"
        /// </summary>
        /// <param name="context">The overall copy context</param>
        /// <param name="path">The full path</param>
        /// <returns>The directory name</returns>
        private static string GetDirectoryName(CopyContext context, string path)
        {
            Log.Tracer.TraceEntry("CopyHandler.cs-80 " + path);
            var drivePath = context.Provider.GetDrive(path).Root;
            // The path is shorter than the drive root, so it cannot be split further and is
            // returned unchanged.
            if (drivePath.Length > path.Length)
            {
                Log.Tracer.TraceExit($"CopyHandler.cs-84 {drivePath.Length} > {path.Length}");
                return path;
            }

            var end = path.Length;

            // A path that is exactly the drive root has no parent.
            if (end <= drivePath.Length)
            {
                Log.Tracer.TraceExit($"CopyHandler.cs-91 {drivePath.Length} <= {end}");
                return null;
            }

            // Scans backward for the last separator, stopping at the root length. For example,
            // root "Foo:" and path "Foo:\Bar" stop at index 4 and give "Foo:".
            do
            {
                if (end <= drivePath.Length)
                {
                    break;
                }
            } while (path[--end] != Path.DirectorySeparatorChar && path[end] != Path.AltDirectorySeparatorChar);

            Log.Tracer.TraceExit($"CopyHandler.cs-98 {end}");
            return path.Substring(0, end);
        }

        #endregion

        /// <summary>
        /// Get the parent containing where to copy to
        /// </summary>
        public TParent DestinationParent { get; }
        /// <summary>
        /// If we found an exact match for the path in determining the DestinationParent
        /// actually the object it self, which will get overwritten by default if copying
        /// a single object
        /// </summary>
        public TChild ExactMatch { get; private set; }
        /// <summary>
        /// Get the path of the destination parent
        /// </summary>
        public string DestinationParentPath { get; }
        /// <summary>
        /// Get the name of the file to be copied. For a directory copy, this is NULL.
        /// </summary>
        public string DestinationFileName { get; private set; }
    }
}

/*
 * Represents a mounted drive of the group policy provider. It rebuilds the given drive with a
 * normalized root and holds the data-model scopes behind it. Paths are split on both separator
 * characters, the first segment is dropped, and the rest is walked through the scopes. Save and
 * Refresh act on every scope and clear SaveNeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;

using Microsoft.Practices.ObjectBuilder2;

using Obrotro.GroupPolicy.PsProvider.PathWalking;
using Obrotro.GroupPolicy.DataModel;

namespace Obrotro.GroupPolicy.PsProvider
{
    public class DriveInfo : PSDriveInfo
    {
        internal readonly static char[] PathSeparators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        
        public DriveInfo(PSDriveInfo drive, RuntimeDefinedParameterDictionary dynamicParameters) : this(drive, GpoTypes.GpoDescriptors.CreateModel(dynamicParameters))
        {
        }

        /// <summary>
        /// AutoWriteBack starts as true and is handed to each visitor in ResolvePath.
        /// </summary>
        internal DriveInfo(PSDriveInfo drive, IEnumerable<IScope> scopes) : base(new PSDriveInfo(drive.Name, drive.Provider, CreateRoot(drive.Name, drive.Root), drive.Description, drive.Credential))
        {
            AutoWriteBack = true;
            Model = scopes;
        }

        public Boolean AutoWriteBack { get; set; }

        public Boolean SaveNeeded { get; internal set; }

        public void Save()
        {
            Log.Tracer.TraceInformation("DriveInfo.cs-54");
            Model.ForEach(m => m.Save());
            SaveNeeded = false;
        }

        public void Refresh()
        {
            Log.Tracer.TraceInformation("DriveInfo.cs-64");
            Model.ForEach(m => m.Refresh(true));
            SaveNeeded = false;
        }

        internal IEnumerable<IScope> Model { get; private set; }

        /// <summary>
        /// Taken from the first scope only; ResolvePath and IsValidPath both rely on it.
        /// </summary>
        internal VersionToken SupportedVersions => Model.First().SupportedVersions;

        internal void ResolvePath(String path, ModelVisitor visitor)
        {
            Log.Tracer.TraceInformation("DriveInfo.cs-81 " + path);
            visitor.SupportedVersions = SupportedVersions;
            visitor.AutoWriteBack = AutoWriteBack;
            String[] parts = SplitPath(path);
            // Example: "Gp:\Computer\Policies" splits into Gp:, Computer and Policies, so the
            // queue holds Computer then Policies and the walk starts at "Gp:\".
            Model.ResolvePath(Name + ":\\", new Queue<String>(parts.Skip(1)), visitor);
        }

        internal Boolean IsValidPath(String path)
        {
            Log.Tracer.TraceInformation("DriveInfo.cs-90 " + path);
            var parts = SplitPath(path);
            return Model.IsValidPath(SupportedVersions, new Queue<String>(parts.Skip(1)));
        }

        internal void Dispose()
        {
            Model = null;
        }

        internal static String[] SplitPath(String path)
        {
            Log.Tracer.TraceInformation("DriveInfo.cs-105 " + path);
            return path.Split(PathSeparators, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Keeps only the text after the last colon and prefixes the drive name and a colon unless
        /// it already starts with them. Example: name Gp and root "X:\data" give "Gp:\data", and
        /// root "\" gives "Gp:\".
        /// </summary>
        private static String CreateRoot(String name, String userRoot)
        {
            Log.Tracer.TraceInformation("DriveInfo.cs-111 " + name + " " + userRoot);
            var root = userRoot.Split(':').Last();
            if (!root.StartsWith(name + ':', StringComparison.OrdinalIgnoreCase))
            {
                root = name + ':' + root;
            }
            return root;
        }
    }
}

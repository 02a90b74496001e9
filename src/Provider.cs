/*
 * Implements a navigation and property provider whose items are the model objects a DriveInfo
 * resolves from a path. Every operation turns the path into path and object pairs through a
 * ModelVisitor and the drive's ResolvePath, then reads or changes those objects. Reads write the
 * external form of each match. Changes act on the resolved objects and then pass the visitor to
 * SaveVisited, which saves each scope the walk passed through or marks the drive for a later save.
 * Copy and move go to a handler chosen by the type of the source's parent. Per-item problems are
 * written as errors while the loop continues, but an unknown drive throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Provider;
using Obrotro.GroupPolicy.DataModel;
using Obrotro.GroupPolicy.DataModel.Filter;
using Obrotro.GroupPolicy.PsProvider.Copy;
using Obrotro.GroupPolicy.PsProvider.GpoTypes;
using Obrotro.GroupPolicy.PsProvider.PathWalking;
using Obrotro.GroupPolicy.PsProvider.Properties;

namespace Obrotro.GroupPolicy.PsProvider
{
    /// <summary>
    /// Shows a GPO as a drive: its scopes, their policies, and the policies' settings and
    /// filters. Every change is saved at once while the drive's AutoWriteBack is on.
    /// </summary>
    [CmdletProvider("ObrotroGroupPolicy", ProviderCapabilities.ExpandWildcards)]
    public class Provider : NavigationCmdletProvider, IPropertyCmdletProvider
    {
        #region Drives

        protected override Collection<PSDriveInfo> InitializeDefaultDrives()
        {
            Log.Tracer.TraceInformation("Provider.cs-30");
            var drives = new Collection<PSDriveInfo>();
            foreach (var parameters in GpoDescriptors.InitializeDefaultDrives())
            {
                var name = (String)parameters["Name"].Value;
                try
                {
                    // A drive whose parameters fail to build is reported and skipped, so the other
                    // default drives still appear.
                    drives.Add(new DriveInfo(new PSDriveInfo(name, ProviderInfo, "\\", String.Empty, null), parameters));
                }
                catch (Exception e)
                {
                    WriteError(new ErrorRecord(e, "DefaultDriveFailed", ErrorCategory.OpenError, name));
                }
            }
            return drives;
        }

        protected override Object NewDriveDynamicParameters()
        {
            return GpoDescriptors.CreateParameters();
        }

        protected override PSDriveInfo NewDrive(PSDriveInfo drive)
        {
            Log.Tracer.TraceInformation("Provider.cs-54 " + drive.Name);
            // A DriveInfo already built is returned as it is; any other drive is wrapped using the
            // dynamic parameters the new-drive call received.
            return drive as DriveInfo ?? new DriveInfo(drive, DynamicParameters as RuntimeDefinedParameterDictionary);
        }

        protected override PSDriveInfo RemoveDrive(PSDriveInfo drive)
        {
            (drive as DriveInfo)?.Dispose();
            return drive;
        }

        #endregion

        #region Items

        protected override Boolean IsValidPath(String path)
        {
            return GetDrive(path).IsValidPath(path);
        }

        protected override Boolean ItemExists(String path)
        {
            try
            {
                // An IOException while resolving, FileNotFoundException among them, counts as no
                // item.
                return Resolve(path, ResolvePathTarget.ModelObject).Any();
            }
            catch (IOException)
            {
                return false;
            }
        }

        protected override Boolean IsItemContainer(String path)
        {
            return IsContainer(path);
        }

        protected override void GetItem(String path)
        {
            foreach (var item in Resolve(path, ResolvePathTarget.ExternalObject))
            {
                WriteItemObject(item.Value, item.Key, IsContainer(item.Key));
            }
        }

        protected override void SetItem(String path, Object value)
        {
            Log.Tracer.TraceInformation("Provider.cs-100 " + path);
            // Model objects are resolved here rather than their external form, so the change
            // reaches the objects the scope saves.
            var visitor = NewVisitor(ResolvePathTarget.ModelObject, out var found);
            GetDrive(path).ResolvePath(path, visitor);
            foreach (var item in found)
            {
                // When the parent is a list, the item is an element addressed by the index in its
                // last path segment. The value is converted to the list's generic element type, or
                // to Object for a non-generic list, and stored in place.
                if (GetMatchingObject(Utilities.GetDirectoryName(item.Key)) is IList list)
                {
                    var index = Path.GetFileName(item.Key).InternalIndex();
                    var elementType = list.GetType().GetGenericArguments().FirstOrDefault() ?? typeof(Object);
                    list[index] = Utilities.Convert(elementType, value);
                    continue;
                }
                var external = item.Value.ConvertToPsObject();
                // The first settable property in the order Value, Values, State gets the value, so
                // State is used only for an item with neither of the others.
                var property = new[] { "Value", "Values", "State" }.Select(n => external.Properties[n]).FirstOrDefault(p => p != null && p.IsSettable);
                if (property == null)
                {
                    WriteError(new ErrorRecord(new ArgumentException(Resources.ErrorPropertyNotFound("Value", item.Key)), "SetItemFailed", ErrorCategory.InvalidArgument, item.Key));
                    continue;
                }
                if (!SetValue(property, value, item.Key))
                {
                    // A failed conversion ends the call before SaveVisited, so matches already
                    // changed in this call stay unsaved.
                    return;
                }
            }
            SaveVisited(visitor);
        }

        protected override void GetChildItems(String path, Boolean recurse)
        {
            foreach (var child in Children(path))
            {
                var isContainer = IsContainer(child.Key);
                WriteItemObject(child.Value, child.Key, isContainer);
                if (recurse && isContainer)
                {
                    // Recursion descends only into containers, using each child's own path.
                    GetChildItems(child.Key, true);
                }
            }
        }

        protected override void GetChildNames(String path, ReturnContainers returnContainers)
        {
            foreach (var child in Children(path))
            {
                var name = Path.GetFileName(child.Key);
                WriteItemObject(name, child.Key, IsContainer(child.Key));
            }
        }

        protected override Boolean HasChildItems(String path)
        {
            // IsContainer is checked first because Children returns a non-container's own matches,
            // which would make a leaf look as if it had children.
            return IsContainer(path) && Children(path).Any();
        }

        protected override void CopyItem(String path, String copyPath, Boolean recurse)
        {
            CopyOrMove(path, copyPath, false);
        }

        protected override void MoveItem(String path, String destination)
        {
            CopyOrMove(path, destination, true);
        }

        /// <summary>
        /// Hands the container of the source to the copy handler of its kind.
        /// </summary>
        private void CopyOrMove(String source, String destination, Boolean move)
        {
            Log.Tracer.TraceInformation($"Provider.cs-170 {source} {destination} {move}");
            // The source's parent is resolved because the parent's type, not the item's, picks the
            // handler below.
            var parentPath = Utilities.GetDirectoryName(source);
            var visitor = NewVisitor(ResolvePathTarget.ModelObject, out var found);
            GetDrive(parentPath).ResolvePath(parentPath, visitor);
            var context = new CopyContext(this, visitor, source, destination, move);
            // The context carries the visitor, whose callback appends to found whenever it
            // resolves, so the loop runs over a copy taken before any handler starts.
            foreach (var parent in found.ToList())
            {
                switch (parent.Value)
                {
                    // Order matters: FilterCollection and FilterType are tested before IDictionary
                    // and IList, so they get their own handlers even if they also implement one of
                    // those interfaces.
                    case FilterCollection filters:
                        new FilterCopy(context).Copy(filters, parent.Key);
                        break;
                    case FilterType type:
                        new FilterTypeCopy(context).Copy(type, parent.Key);
                        break;
                    case IDictionary dictionary:
                        new DictionaryCopy(context).Copy(dictionary, parent.Key);
                        break;
                    case IList list:
                        new ListCopy(context).Copy(list, parent.Key);
                        break;
                    default:
                        ThrowTerminatingError(new ErrorRecord(
                            new ArgumentException(Resources.ErrorCopyInvalidDestination(source, destination)),
                            "ErrorInvalidDestination", ErrorCategory.InvalidArgument, destination));
                        break;
                }
            }
            // Saving once after the loop covers every scope the shared visitor recorded, each
            // saved a single time.
            SaveVisited(visitor);
        }

        #endregion

        #region Properties

        public void GetProperty(String path, Collection<String> providerSpecificPickList)
        {
            foreach (var item in Resolve(path, ResolvePathTarget.ExternalObject))
            {
                var external = PSObject.AsPSObject(item.Value);
                // With no names given, the whole external object is written. Otherwise a new
                // object is built with one note property per name found, and an error is written
                // for each missing name.
                if (providerSpecificPickList == null || providerSpecificPickList.Count == 0)
                {
                    WritePropertyObject(external, item.Key);
                    continue;
                }
                var result = new PSObject();
                foreach (var name in providerSpecificPickList)
                {
                    var property = external.Properties[name];
                    if (property == null)
                    {
                        WriteError(new ErrorRecord(new ArgumentException(Resources.ErrorPropertyNotFound(name, item.Key)), "PropertyNotFound", ErrorCategory.ObjectNotFound, name));
                        continue;
                    }
                    result.Properties.Add(new PSNoteProperty(property.Name, property.Value));
                }
                WritePropertyObject(result, item.Key);
            }
        }

        public Object GetPropertyDynamicParameters(String path, Collection<String> providerSpecificPickList)
        {
            return null;
        }

        public void SetProperty(String path, PSObject propertyValue)
        {
            Log.Tracer.TraceInformation("Provider.cs-240 " + path);
            // Unlike SetItem, this resolves the external form and sets properties on it by name.
            // The object is written back after each successful assignment, so once per property
            // set.
            var visitor = NewVisitor(ResolvePathTarget.ExternalObject, out var found);
            GetDrive(path).ResolvePath(path, visitor);
            foreach (var item in found)
            {
                var external = PSObject.AsPSObject(item.Value);
                foreach (var given in propertyValue.Properties)
                {
                    var property = external.Properties[given.Name];
                    if (property == null)
                    {
                        WriteError(new ErrorRecord(new ArgumentException(Resources.ErrorPropertyNotFound(given.Name, item.Key)), "PropertyNotFound", ErrorCategory.ObjectNotFound, given.Name));
                    }
                    else if (!property.IsSettable)
                    {
                        WriteError(new ErrorRecord(new InvalidOperationException(Resources.ErrorPropertyReadOnly(given.Name)), "PropertyReadOnly", ErrorCategory.PermissionDenied, given.Name));
                    }
                    else if (SetValue(property, given.Value, item.Key))
                    {
                        WritePropertyObject(external, item.Key);
                    }
                }
            }
            SaveVisited(visitor);
        }

        public Object SetPropertyDynamicParameters(String path, PSObject propertyValue)
        {
            return null;
        }

        /// <summary>
        /// A single property cannot be cleared: a setting is reset as a whole.
        /// </summary>
        public void ClearProperty(String path, Collection<String> propertyToClear)
        {
            foreach (var item in Resolve(path, ResolvePathTarget.ExternalObject))
            {
                var external = PSObject.AsPSObject(item.Value);
                foreach (var name in propertyToClear)
                {
                    // Every name produces an error: known and unknown names are both refused, only
                    // the message differs, and nothing is changed or saved.
                    var message = external.Properties[name] == null ? Resources.ErrorClearPropertyUnknown(name) : Resources.ErrorClearPropertyInvalid(name);
                    WriteError(new ErrorRecord(new ArgumentException(message), "ClearPropertyFailed", ErrorCategory.InvalidArgument, name));
                }
            }
        }

        public Object ClearPropertyDynamicParameters(String path, Collection<String> propertyToClear)
        {
            return null;
        }

        #endregion

        #region Used by the copy handlers

        /// <summary>
        /// The model object at the path.
        /// </summary>
        /// <exception cref="FileNotFoundException">Thrown when the path names no item.</exception>
        public Object GetMatchingObject(String path)
        {
            // When a wildcard path matches several items, only the first match is returned.
            var found = Resolve(path, ResolvePathTarget.ModelObject);
            if (found.Count == 0)
            {
                throw new FileNotFoundException(path);
            }
            return found[0].Value;
        }

        /// <summary>
        /// The drive that the path names.
        /// </summary>
        public DriveInfo GetDrive(String path)
        {
            // The drive name is the text before the first colon or slash, so "Gpo:\Computer" and
            // "Gpo\Computer" name the same drive; a path with neither is taken whole.
            var name = path.Split(':', '/', '\\')[0];
            return ProviderInfo.Drives.OfType<DriveInfo>().FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new System.Management.Automation.DriveNotFoundException(Resources.ErrorDriveNotFound(name));
        }

        /// <summary>
        /// The scope that the item at the path belongs to; null for a drive's root.
        /// </summary>
        public IScope ScopeOf(String path)
        {
            IScope scope = null;
            ModelVisitor visitor = null;
            // The visitor is declared before it is assigned because the callback reads its Scope;
            // the ??= keeps the scope current at the first item reported and ignores later ones.
            visitor = new ModelVisitor(ResolvePathTarget.ModelObject, (p, o) => scope = scope ?? visitor.Scope);
            GetDrive(path).ResolvePath(path, visitor);
            return scope;
        }

        public Boolean IsContainer(String path)
        {
            try
            {
                // A path is a container if any of its matches is one.
                return Resolve(path, ResolvePathTarget.ModelObject).Any(i => IsContainerObject(i.Value));
            }
            catch (IOException)
            {
                return false;
            }
        }

        #endregion

        private static Boolean IsContainerObject(Object item)
        {
            // Strings are IEnumerable but count as leaves; any other object is a container if
            // PathWalker reports container properties for it.
            return item is FilterType || (item is IEnumerable && !(item is String)) || PathWalker.ContainerProperties(item).Any();
        }

        private static ModelVisitor NewVisitor(ResolvePathTarget target, out List<KeyValuePair<String, Object>> found)
        {
            var items = new List<KeyValuePair<String, Object>>();
            found = items;
            // The list is handed out before any resolving, and the callback appends each path and
            // object the walk reports, in walk order.
            return new ModelVisitor(target, (path, item) => items.Add(new KeyValuePair<String, Object>(path, item)));
        }

        private List<KeyValuePair<String, Object>> Resolve(String path, ResolvePathTarget target)
        {
            var visitor = NewVisitor(target, out var found);
            GetDrive(path).ResolvePath(path, visitor);
            return found;
        }

        /// <summary>
        /// The children of a container; a path ending in a wildcard names its matches themselves.
        /// </summary>
        private List<KeyValuePair<String, Object>> Children(String path)
        {
            // A wildcard in the last segment, or a path naming a leaf, returns the matches
            // themselves. A plain container path gets "*" appended, so "Gpo:\Computer" lists
            // everything under it.
            if (WildcardPattern.ContainsWildcardCharacters(Path.GetFileName(path)) || !IsContainer(path))
            {
                return Resolve(path, ResolvePathTarget.ExternalObject);
            }
            return Resolve(PathWalker.Combine(path, "*"), ResolvePathTarget.ExternalObject);
        }

        /// <summary>
        /// Sets a property from a script's value; a value that does not convert is reported as an
        /// error and stops the change.
        /// </summary>
        private Boolean SetValue(PSPropertyInfo property, Object value, String path)
        {
            try
            {
                property.Value = value;
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is NotSupportedException)
            {
                WriteError(new ErrorRecord(e, "SetValueFailed", ErrorCategory.InvalidArgument, path));
                return false;
            }
        }

        /// <summary>
        /// Saves the scopes that a change visited, or marks their drives as needing a save when
        /// AutoWriteBack is off.
        /// </summary>
        private void SaveVisited(ModelVisitor visitor)
        {
            // Entries without a scope, such as a drive's root, are dropped, and grouping saves
            // each scope once. The drive is looked up from the first path visited in that scope.
            foreach (var scope in visitor.VisitedScopes.Where(p => p.Value != null).GroupBy(p => p.Value))
            {
                var drive = GetDrive(scope.First().Key);
                if (!drive.AutoWriteBack)
                {
                    // With AutoWriteBack off nothing is written; the drive only records that a
                    // save is due.
                    drive.SaveNeeded = true;
                    continue;
                }
                WriteVerbose(Resources.VerboseSaving);
                // The save's elapsed milliseconds go into the closing verbose message.
                var watch = Stopwatch.StartNew();
                scope.Key.Save();
                WriteVerbose(Resources.VerboseSavingFinished(watch.ElapsedMilliseconds));
            }
        }
    }
}

namespace Obrotro.GroupPolicy.PsProvider.Properties
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;

    [GeneratedCode("Obrotro.DevTools.ResXFileCodeGenerator.ResXFileCodeGeneratorCore", "3.0.0.0")]
    [DebuggerNonUserCode]
    internal sealed class ResourcesInstance
    {
        private static ResourceManager _resourceManager;
        private CultureInfo _culture;
        private RawInstance _raw;

        static ResourcesInstance()
        {
            _resourceManager = Properties.Resources.ResourceManager;
        }

        public ResourcesInstance()
        {
            _raw = new RawInstance (this);
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                return _resourceManager;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public CultureInfo Culture
        {
            get
            {
                return _culture;
            }
            set
            {
                _culture = value;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public RawInstance Raw
        {
            get
            {
                return _raw;
            }
        }

        public string ErrorGpoNotFound(string name)
        {
            return string.Format(Culture, Raw.ErrorGpoNotFound, name);
        }

        public string ErrorGpoAmbiguousMatch(string name)
        {
            return string.Format(Culture, Raw.ErrorGpoAmbiguousMatch, name);
        }

        public string NeedXenDesktopSnapin
        {
            get
            {
                return Raw.NeedXenDesktopSnapin;
            }
        }

        public string NoXenDesktopSnapin
        {
            get
            {
                return Raw.NoXenDesktopSnapin;
            }
        }

        public string CopyUninstalledSetting(string settingName)
        {
            return string.Format(Culture, Raw.CopyUninstalledSetting, settingName);
        }

        public string Enumeration(string enumTypeName)
        {
            return string.Format(Culture, Raw.Enumeration, enumTypeName);
        }

        public string ErrorClearPropertyInvalid(string name)
        {
            return string.Format(Culture, Raw.ErrorClearPropertyInvalid, name);
        }

        public string ErrorClearPropertyUnknown(string name)
        {
            return string.Format(Culture, Raw.ErrorClearPropertyUnknown, name);
        }

        public string ErrorCopyDestinationExists(string destinationPath)
        {
            return string.Format(Culture, Raw.ErrorCopyDestinationExists, destinationPath);
        }

        public string ErrorCopyInvalidDestination(string sourcePath, string destinationPath)
        {
            return string.Format(Culture, Raw.ErrorCopyInvalidDestination, sourcePath, destinationPath);
        }

        public string ErrorCopyInvalidFilterType(string filterType)
        {
            return string.Format(Culture, Raw.ErrorCopyInvalidFilterType, filterType);
        }

        public string ErrorCopyInvalidPhase(string sourcePhase, string destinationPhase)
        {
            return string.Format(Culture, Raw.ErrorCopyInvalidPhase, sourcePhase, destinationPhase);
        }

        public string ErrorDriveNotFound(string name)
        {
            return string.Format(Culture, Raw.ErrorDriveNotFound, name);
        }

        public string ErrorEnumConversionFailed(string userSuppliedValue, string enumTypeName, string enumValues)
        {
            return string.Format(Culture, Raw.ErrorEnumConversionFailed, userSuppliedValue, enumTypeName, enumValues);
        }

        public string ErrorFileExists(string path)
        {
            return string.Format(Culture, Raw.ErrorFileExists, path);
        }

        public string ErrorItemExists(string name)
        {
            return string.Format(Culture, Raw.ErrorItemExists, name);
        }

        public string ErrorNewItemInvalidName
        {
            get
            {
                return Raw.ErrorNewItemInvalidName;
            }
        }

        public string ErrorNewItemInvalidValueFilter
        {
            get
            {
                return Raw.ErrorNewItemInvalidValueFilter;
            }
        }

        public string ErrorNewItemInvalidValueFilterSet
        {
            get
            {
                return Raw.ErrorNewItemInvalidValueFilterSet;
            }
        }

        public string ErrorNewItemItemTypeNotSet
        {
            get
            {
                return Raw.ErrorNewItemItemTypeNotSet;
            }
        }

        public string ErrorNewItemUnknownFilterType(string typeList)
        {
            return string.Format(Culture, Raw.ErrorNewItemUnknownFilterType, typeList);
        }

        public string ErrorPropertyNotFound(string property, string path)
        {
            return string.Format(Culture, Raw.ErrorPropertyNotFound, property, path);
        }

        public string ErrorPropertyReadOnly(string name)
        {
            return string.Format(Culture, Raw.ErrorPropertyReadOnly, name);
        }

        public string ErrorRemoveItemUnfiltered
        {
            get
            {
                return Raw.ErrorRemoveItemUnfiltered;
            }
        }

        public string ErrorRenameItemUnfiltered
        {
            get
            {
                return Raw.ErrorRenameItemUnfiltered;
            }
        }

        public string ErrorTemplateExists(string templateName)
        {
            return string.Format(Culture, Raw.ErrorTemplateExists, templateName);
        }

        public string ErrorTemplateNotFound(string templateName)
        {
            return string.Format(Culture, Raw.ErrorTemplateNotFound, templateName);
        }

        public string ExportTarget(string templateName, string path)
        {
            return string.Format(Culture, Raw.ExportTarget, templateName, path);
        }

        public string ExportTemplate
        {
            get
            {
                return Raw.ExportTemplate;
            }
        }

        public string ImportTemplate
        {
            get
            {
                return Raw.ImportTemplate;
            }
        }

        public string VerboseSaving
        {
            get
            {
                return Raw.VerboseSaving;
            }
        }

        public string VerboseSavingFinished(long elapsedTime)
        {
            return string.Format(Culture, Raw.VerboseSavingFinished, elapsedTime);
        }

        [GeneratedCode("Obrotro.DevTools.ResXFileCodeGenerator.ResXFileCodeGeneratorCore", "3.0.0.0")]
        [DebuggerNonUserCode]
        public sealed class RawInstance
        {
            private ResourcesInstance _parent;

            public RawInstance(ResourcesInstance parent)
            {
                _parent = parent;
            }

            public string ErrorGpoNotFound
            {
                get
                {
                    return ResourceManager.GetString("ErrorGpoNotFound", _parent.Culture);
                }
            }

            public string ErrorGpoAmbiguousMatch
            {
                get
                {
                    return ResourceManager.GetString("ErrorGpoAmbiguousMatch", _parent.Culture);
                }
            }

            public string NeedXenDesktopSnapin
            {
                get
                {
                    return ResourceManager.GetString("NeedXenDesktopSnapin", _parent.Culture);
                }
            }

            public string NoXenDesktopSnapin
            {
                get
                {
                    return ResourceManager.GetString("NoXenDesktopSnapin", _parent.Culture);
                }
            }

            public string CopyUninstalledSetting
            {
                get
                {
                    return ResourceManager.GetString("CopyUninstalledSetting", _parent.Culture);
                }
            }

            public string Enumeration
            {
                get
                {
                    return ResourceManager.GetString("Enumeration", _parent.Culture);
                }
            }

            public string ErrorClearPropertyInvalid
            {
                get
                {
                    return ResourceManager.GetString("ErrorClearPropertyInvalid", _parent.Culture);
                }
            }

            public string ErrorClearPropertyUnknown
            {
                get
                {
                    return ResourceManager.GetString("ErrorClearPropertyUnknown", _parent.Culture);
                }
            }

            public string ErrorCopyDestinationExists
            {
                get
                {
                    return ResourceManager.GetString("ErrorCopyDestinationExists", _parent.Culture);
                }
            }

            public string ErrorCopyInvalidDestination
            {
                get
                {
                    return ResourceManager.GetString("ErrorCopyInvalidDestination", _parent.Culture);
                }
            }

            public string ErrorCopyInvalidFilterType
            {
                get
                {
                    return ResourceManager.GetString("ErrorCopyInvalidFilterType", _parent.Culture);
                }
            }

            public string ErrorCopyInvalidPhase
            {
                get
                {
                    return ResourceManager.GetString("ErrorCopyInvalidPhase", _parent.Culture);
                }
            }

            public string ErrorDriveNotFound
            {
                get
                {
                    return ResourceManager.GetString("ErrorDriveNotFound", _parent.Culture);
                }
            }

            public string ErrorEnumConversionFailed
            {
                get
                {
                    return ResourceManager.GetString("ErrorEnumConversionFailed", _parent.Culture);
                }
            }

            public string ErrorFileExists
            {
                get
                {
                    return ResourceManager.GetString("ErrorFileExists", _parent.Culture);
                }
            }

            public string ErrorItemExists
            {
                get
                {
                    return ResourceManager.GetString("ErrorItemExists", _parent.Culture);
                }
            }

            public string ErrorNewItemInvalidName
            {
                get
                {
                    return ResourceManager.GetString("ErrorNewItemInvalidName", _parent.Culture);
                }
            }

            public string ErrorNewItemInvalidValueFilter
            {
                get
                {
                    return ResourceManager.GetString("ErrorNewItemInvalidValueFilter", _parent.Culture);
                }
            }

            public string ErrorNewItemInvalidValueFilterSet
            {
                get
                {
                    return ResourceManager.GetString("ErrorNewItemInvalidValueFilterSet", _parent.Culture);
                }
            }

            public string ErrorNewItemItemTypeNotSet
            {
                get
                {
                    return ResourceManager.GetString("ErrorNewItemItemTypeNotSet", _parent.Culture);
                }
            }

            public string ErrorNewItemUnknownFilterType
            {
                get
                {
                    return ResourceManager.GetString("ErrorNewItemUnknownFilterType", _parent.Culture);
                }
            }

            public string ErrorPropertyNotFound
            {
                get
                {
                    return ResourceManager.GetString("ErrorPropertyNotFound", _parent.Culture);
                }
            }

            public string ErrorPropertyReadOnly
            {
                get
                {
                    return ResourceManager.GetString("ErrorPropertyReadOnly", _parent.Culture);
                }
            }

            public string ErrorRemoveItemUnfiltered
            {
                get
                {
                    return ResourceManager.GetString("ErrorRemoveItemUnfiltered", _parent.Culture);
                }
            }

            public string ErrorRenameItemUnfiltered
            {
                get
                {
                    return ResourceManager.GetString("ErrorRenameItemUnfiltered", _parent.Culture);
                }
            }

            public string ErrorTemplateExists
            {
                get
                {
                    return ResourceManager.GetString("ErrorTemplateExists", _parent.Culture);
                }
            }

            public string ErrorTemplateNotFound
            {
                get
                {
                    return ResourceManager.GetString("ErrorTemplateNotFound", _parent.Culture);
                }
            }

            public string ExportTarget
            {
                get
                {
                    return ResourceManager.GetString("ExportTarget", _parent.Culture);
                }
            }

            public string ExportTemplate
            {
                get
                {
                    return ResourceManager.GetString("ExportTemplate", _parent.Culture);
                }
            }

            public string ImportTemplate
            {
                get
                {
                    return ResourceManager.GetString("ImportTemplate", _parent.Culture);
                }
            }

            public string VerboseSaving
            {
                get
                {
                    return ResourceManager.GetString("VerboseSaving", _parent.Culture);
                }
            }

            public string VerboseSavingFinished
            {
                get
                {
                    return ResourceManager.GetString("VerboseSavingFinished", _parent.Culture);
                }
            }
        }
    }
}

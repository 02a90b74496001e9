using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using Obrotro.Diagnostics.Tracing;


namespace Obrotro.GroupPolicy.PsProvider.GpoTypes
{
    /// <summary>
    /// A type representing the assembly-loaded PSE.FarmGpo.dll
    /// </summary>
    /// <remarks>
    /// Although it is a distinct implementation, this is a single type,
    /// so we need to use it as a static given the current infrastructure.
    /// Unfortunate coupling.
    /// </remarks>
    public class LegacyXenAppGpo : IDescriptor
    {
        /// <summary>
        /// Tri-state load result: null means no load attempt yet, otherwise the cached outcome. A
        /// failed load is cached as false and never retried in this process.
        /// </summary>
        private static bool? _loaded;
        /// <summary>
        /// Stays null when the assembly or type cannot be found, which makes every Invoke return
        /// null.
        /// </summary>
        private static Type _gpoType;
        private readonly RuntimeDefinedParameterDictionary _parameters;

        /// <summary>
        /// Create the parameter dictionary used to open this under PS
        /// </summary>
        /// <returns></returns>
        public static object CreateParameters()
        {
            // Every call goes through reflection on a static type, so all instances share the same
            // loaded implementation.
            return Invoke("get_Parameters");
        }

        /// <summary>
        /// Load the types we need
        /// </summary>
        /// <returns></returns>
        public static object InitializeDefaultDrives()
        {
            return Invoke("InitializeDefaultDrives");
        }

        /// <summary>
        /// Construct an instance
        /// </summary>
        /// <param name="parameters"></param>
        public LegacyXenAppGpo(RuntimeDefinedParameterDictionary parameters)
        {
            _parameters = parameters;
        }

        /// <summary>
        /// Get the machine policy file contents
        /// </summary>
        /// <returns>The policies</returns>
        public object GetMachineGpo()
        {
            return Invoke("GetMachineGpo", _parameters);
        }
        /// <summary>
        /// Get the type of data in GetMachineGpo, above.
        /// </summary>
        /// <returns>The type of data in GetMachineGpo</returns>
        public object GetMachineType()
        {
            return GpoStorage.Stream;
        }
        /// <summary>
        /// Get the session policy file contents
        /// </summary>
        /// <returns>The policies</returns>
        public object GetSessionGpo()
        {
            return Invoke("GetSessionGpo", _parameters);
        }
        /// <summary>
        /// Get the type of data in GetSessionGpo, above.
        /// </summary>
        /// <returns>The type of data in GetSessionGpo</returns>
        public object GetSessionType()
        {
            return GpoStorage.Stream;
        }

        /// <summary>
        /// Save the (possibly modified) policy contents to GPMC
        /// </summary>
        public void Save()
        {
            Invoke("Save", _parameters);
        }
        /// <summary>
        /// Refresh the state of the policy cache, by re-reading from GPMC
        /// </summary>
        public void Refresh()
        {
            Invoke("Refresh", _parameters);
        }
        /// <summary>
        /// Find a method and invoke it
        /// </summary>
        /// <param name="name">The name of the method</param>
        /// <param name="parameters">The parameters to invoke it with</param>
        /// <returns></returns>
        private static object Invoke(string name, params object[] parameters)
        {
            // Every call triggers a load attempt the first time, so any of these public methods
            // may be the one that touches the disk.
            Log.Tracer.TraceEntry("XenAppGpo.cs-91 " + name);
            if (!LoadAssembly())
            {
                Log.Tracer.TraceExit("XenAppGpo.cs-94");
                return null;
            }

            try
            {
                // A missing method yields null rather than an exception, through the
                // null-conditional operator, so a mistyped name fails silently. Static methods are
                // invoked with a null target.
                return _gpoType.GetMethod(name)?.Invoke(null, parameters);
            }
            catch (TargetInvocationException ex)
            {
                if (ex.InnerException != null)
                {
                    Log.Tracer.TraceError("XenAppGpo.cs-106 " + ex.InnerException.Message);
                    // Rethrows the real failure from the reflected call instead of the reflection
                    // wrapper, so callers see the original exception type. The inner exception's
                    // stack trace is replaced by this frame.
                    throw ex.InnerException;
                }

                Log.Tracer.TraceError("XenAppGpo.cs-109 " + ex.Message);
                // No inner exception to unwrap, so the wrapper is rethrown with its stack intact.
                throw;
            }
        }

        /// <summary>
        /// Locate and attempt to load the XenApp assembly
        /// </summary>
        /// <returns>true if the assembly is now loaded</returns>
        private static bool LoadAssembly()
        {
            Log.Tracer.TraceEntry("XenAppGpo.cs-117");
            // Returns the cached outcome, whether success or failure.
            if (_loaded != null)
            {
                Log.Tracer.TraceExit("XenAppGpo.cs-120");
                return (bool)_loaded;
            }

            // Use .x86 if is exists, and then the regular path if it exists
            var baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            // In a 32-bit process ProgramFiles already ends in " (x86)". Stripping it lets both
            // candidate folders be built from the same base, e.g. "C:\Program Files (x86)" becomes
            // "C:\Program Files".
            if (baseFolder.EndsWith(" (x86)", StringComparison.OrdinalIgnoreCase))
            {
                baseFolder = baseFolder.Substring(0, baseFolder.Length - " (x86)".Length);
            }

            // Order matters: the " (x86)" location is preferred when the file exists in both.
            var paths = new List<string>(2)
            {
                Path.Combine(baseFolder + " (x86)", @"Obrotro\Group Policy\Management\Extensions\PSE.FarmGpo.dll"),
                Path.Combine(baseFolder, @"Obrotro\Group Policy\Management\Extensions\PSE.FarmGpo.dll")
            };

            // Null when neither file exists, which leaves _gpoType unset and caches false.
            var actual = paths.Where(File.Exists).FirstOrDefault();

            if (actual != null)
            {
                try
                {
                    Log.Tracer.TraceInformation("XenAppGpo.cs-144 " + actual);
                    // GetType returns null rather than throwing when the type name is absent, so
                    // that case also ends up cached as false.
                    _gpoType = Assembly.LoadFrom(actual).GetType("Obrotro.CMI.PSE.FarmGpo.ImaGpo");
                }
                catch (Exception ex)
                {
                    // Load failures are logged only; the result is still cached as false below.
                    Log.Tracer.TraceWarning("XenAppGpo.cs-150 " + ex.Message);
                }
            }

            // Set on every path through here, including exceptions, so the disk is probed at most
            // once.
            _loaded = _gpoType != null;

            return (bool)_loaded;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using Obrotro.GroupPolicy.DataModel;

namespace Obrotro.GroupPolicy.PsProvider.GpoTypes
{
    /// <summary>
    /// Every instance behaves the same whatever parameters were used to mount the drive.
    /// </summary>
    public class LocalGpo : IDescriptor
    {
        /// <summary>
        /// Creates an empty parameter collection populated with parameters that extend this factory.
        /// </summary>
        /// <returns>An empty RuntimeDefinedParameterDictionary for command line argument parsing.</returns>
        public static RuntimeDefinedParameterDictionary CreateParameters()
        {
            Log.Tracer.TraceInformation("LocalGpo.cs-21");
            var parameters = new RuntimeDefinedParameterDictionary();

            // Provides a name for the drive (local instance parameter only)
            parameters["LocalGpo"] = new RuntimeDefinedParameter(
                name: "LocalGpo",
                parameterType: typeof(string),
                attributes: new Collection<Attribute>() {
                    new ParameterAttribute {ParameterSetName="Local"},
                });
            // Position 0 lets LocalUser be given without its name; both parameters share the Local
            // set, so neither binds in another set.
            parameters["LocalUser"] = new RuntimeDefinedParameter(
                name: "LocalUser",
                parameterType: typeof(string),
                attributes: new Collection<Attribute>()
                {
                    new ParameterAttribute {ParameterSetName="Local", Position=0},
                });
            return parameters;
        }

        /// <summary>
        /// Attempts to create a default drive from command line arguments.
        /// </summary>
        /// <returns>Default collection.</returns>
        /// <remarks>Set parameters defaults required to establish a drive.</remarks>
        public static IEnumerable<RuntimeDefinedParameterDictionary> InitializeDefaultDrives()
        {
            Log.Tracer.TraceInformation("LocalGpo.cs-42");

            // Use the built-in factory to generate drive venue parameters
            var parameters = CreateParameters();
            // The value is only a placeholder that makes the LocalGpo parameter present, so the
            // default drive resolves to the Local parameter set.
            parameters["LocalGpo"].Value = "unused";

            // Name is added only here, so CreateParameters keeps just the two Local set parameters
            // and the default drive alone carries the fixed drive name LocalGpo.
            parameters["Name"] = new RuntimeDefinedParameter
            {
                Name = "Name",
                Value = "LocalGpo",
            };
            // Exactly one default drive is produced, and it is built only when the sequence is
            // enumerated.
            yield return parameters;
        }

        /// <summary>
        /// Initialises a local Gpo descriptor.
        /// </summary>
        /// <param name="parameters">Command line parameters used to initialize the drive.</param>
        public LocalGpo(RuntimeDefinedParameterDictionary parameters)
        {
        }

        // The supported GPO version spec.
        // Required by IDescriptor interface.
        public string SupportedVersions()
        {
            // This version spec is returned unchanged for every instance, since the constructor
            // ignores its parameters.
            return "P=*;S=AD";
        }

        // Loads the type identifier for the session component machine applier.
        // Required by IDescriptor interface.
        public Object GetSessionType()
        {
            // Session and machine parts both map to the same local storage identifier.
            return GpoStorage.LocalGpo;
        }

        // Loads the type identifier for the machine component machine applier.
        // Required by IDescriptor interface.
        public Object GetMachineType()
        {
            return GpoStorage.LocalGpo;
        }

        public Object GetSessionGpo()
        {
            // Both GPO getters return an empty string rather than null, so callers receive a
            // non-null value.
            return string.Empty;
        }

        public Object GetMachineGpo()
        {
            return string.Empty;
        }
    }
}

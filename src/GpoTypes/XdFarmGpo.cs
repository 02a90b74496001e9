using System;
using System.IO;
using System.Management.Automation;
using System.Collections.ObjectModel;
using Obrotro.Diagnostics.Tracing;

#pragma warning disable 612 // use of obsolete, which is OK, as no longer relevant

namespace Obrotro.GroupPolicy.PsProvider.GpoTypes
{
    /// <summary>
    /// Provide ability to handle XenDesktop policies
    /// </summary>
    public class XdFarmGpo : IDescriptor
    {
        private readonly RuntimeDefinedParameterDictionary _parameters;

        private MemoryStream _sessionPolicies;
        private MemoryStream _machinePolicies;

        /// <summary>
        /// Construct the parameters needed for this GPO type
        /// </summary>
        /// <returns>The parameters</returns>
        public static RuntimeDefinedParameterDictionary CreateParameters()
        {
            // Both parameters share the "Controller" set so that PowerShell binds them together
            // when the drive is opened.
            Log.Tracer.TraceInformation("XenDesktopGpo.cs-22");
            var dict = new RuntimeDefinedParameterDictionary();

            // list required parameters
            dict["Controller"] = new RuntimeDefinedParameter(
                "Controller", typeof (String), new Collection<Attribute>
                {
                    new ParameterAttribute
                    {
                        // The controller address is required; Save and LoadStreams read its value
                        // without checking IsSet.
                        ParameterSetName = "Controller",
                        Mandatory = true
                    }
                });

            // list optional parameters

            dict["LoggingId"] = new RuntimeDefinedParameter(
                "LoggingId", typeof (Guid), new Collection<Attribute>
                {
                    new ParameterAttribute
                    {
                        // Optional; Save falls back to Guid.Empty when it is not supplied.
                        ParameterSetName = "Controller",
                        Mandatory = false
                    }
                });

            return dict;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parameters">Parameters</param>
        public XdFarmGpo(RuntimeDefinedParameterDictionary parameters)
        {
            _parameters = parameters;
        }

        /// <summary>
        /// The type of object returned by GetSessionGpo()
        /// </summary>
        /// <returns>The Type of object GetSessionGpo() returns</returns>
        public object GetSessionType()
        {
            return GpoStorage.Stream;
        }

        /// <summary>
        /// The type of object returned by GetMachineGpo()
        /// </summary>
        /// <returns>The Type of object GetMachineGpo() returns</returns>
        public object GetMachineType()
        {
            return GpoStorage.Stream;
        }

        /// <summary>
        /// Get the raw contents for the session policy file
        /// </summary>
        /// <returns>The policy contents</returns>
        public object GetSessionGpo()
        {
            // Loads lazily on first access. One load fills both streams, so a later GetMachineGpo
            // does not reload.
            if (_sessionPolicies == null)
            {
                LoadStreams();
            }

            return _sessionPolicies;
        }

        /// <summary>
        /// Get the raw contents for the machine policy file
        /// </summary>
        /// <returns>The policy contents</returns>
        public object GetMachineGpo()
        {
            if (_machinePolicies == null)
            {
                LoadStreams();
            }

            return _machinePolicies;
        }
        /// <summary>
        /// The list of supported configuration versions
        /// </summary>
        /// <returns>Version lists</returns>
        public string SupportedVersions()
        {
            // Both the policy (P) and setting (S) version lists are reported as the same "XD"
            // family.
            return "P=XD;S=XD";
        }

        /// <summary>
        /// Whether this is an XML or legacy configuration
        /// </summary>
        /// <returns>True if XML format, false if Legacy</returns>
        public bool UseXml()
        {
            return true;
        }

        /// <summary>
        /// Save out the gpo
        /// </summary>
        public void Save()
        {
            Log.Tracer.TraceInformation("XenDesktopGpo.cs-103");
            var controller = (string)_parameters["Controller"].Value;

            // IsSet separates an omitted parameter from a supplied one, so the Value cast is only
            // done when a value exists.
            var loggingId = _parameters["LoggingId"].IsSet
                ? (Guid)_parameters["LoggingId"].Value
                : Guid.Empty;

            // Passes whatever streams are held; if nothing was loaded yet, both are null.
            BrokerAccess.SavePolicyFiles(_sessionPolicies, _machinePolicies, controller, loggingId);
        }

        /// <summary>
        /// Refresh the in-memory copy
        /// </summary>
        public void Refresh()
        {
            LoadStreams();
        }

        /// <summary>
        /// Retrieve the data
        /// </summary>
        private void LoadStreams()
        {
            // The streams are created together, so checking one covers both. On Refresh the
            // existing streams are reused, and reloading writes into them again.
            if (_sessionPolicies == null)
            {
                _sessionPolicies = new MemoryStream();
                _machinePolicies = new MemoryStream();
            }

            var controller = (string)_parameters["Controller"].Value;

            Log.Tracer.TraceInformation("XenDesktopGpo.cs-126 " + controller);
            // Fills both in-memory streams from the controller in a single call.
            BrokerAccess.LoadPolicyFiles(controller, _sessionPolicies, _machinePolicies);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Obrotro.GroupPolicy.DataModel;

namespace Obrotro.GroupPolicy.PsProvider.GpoTypes
{
    /// <summary>
    /// The kinds of GPO a drive can show, and the model made from the one a drive's parameters
    /// name.
    /// </summary>
    public static class GpoDescriptors
    {
        /// <summary>
        /// The parameters of every kind, for New-PSDrive.
        /// </summary>
        public static RuntimeDefinedParameterDictionary CreateParameters()
        {
            var all = new RuntimeDefinedParameterDictionary();
            var parts = new[] { LocalGpo.CreateParameters(), XdFarmGpo.CreateParameters(), FileGpo.CreateParameters(), LegacyXenAppGpo.CreateParameters() as RuntimeDefinedParameterDictionary };
            foreach (var parameter in parts.Where(p => p != null).SelectMany(p => p.Values))
            {
                all[parameter.Name] = parameter;
            }
            return all;
        }

        /// <summary>
        /// The parameters of the drives made at start: the local GPO's and the legacy farm's.
        /// </summary>
        public static IEnumerable<RuntimeDefinedParameterDictionary> InitializeDefaultDrives()
        {
            var farm = LegacyXenAppGpo.InitializeDefaultDrives() as IEnumerable<RuntimeDefinedParameterDictionary>;
            return LocalGpo.InitializeDefaultDrives().Concat(farm ?? Enumerable.Empty<RuntimeDefinedParameterDictionary>());
        }

        /// <summary>
        /// Picks the descriptor from the parameters that are set and makes a "Computer" scope of
        /// its machine part and a "User" scope of its session part, skipping a part that is null.
        /// </summary>
        public static IEnumerable<IScope> CreateModel(RuntimeDefinedParameterDictionary parameters)
        {
            Log.Tracer.TraceInformation("GpoDescriptors.cs-44");
            var descriptor = CreateDescriptor(parameters);
            if (!descriptor.UseXml())
            {
                throw new NotSupportedException("Only the XML storage form is supported.");
            }

            var scopes = new List<IScope>();
            if (descriptor.GetMachineGpo() != null)
            {
                scopes.Add(new Scope("Computer", descriptor, true));
            }
            if (descriptor.GetSessionGpo() != null)
            {
                scopes.Add(new Scope("User", descriptor, false));
            }
            return scopes;
        }

        private static IDescriptor CreateDescriptor(RuntimeDefinedParameterDictionary parameters)
        {
            Boolean IsSet(String name) => parameters.TryGetValue(name, out var parameter) && parameter.IsSet;

            if (IsSet("FileGpo"))
            {
                return new FileGpo(parameters);
            }
            if (IsSet("Controller"))
            {
                return new XdFarmGpo(parameters);
            }
            if (IsSet("LocalGpo") || IsSet("LocalUser"))
            {
                return new LocalGpo(parameters);
            }
            if (LegacyXenAppGpo.CreateParameters() is RuntimeDefinedParameterDictionary farm && farm.Keys.Any(IsSet))
            {
                return new LegacyXenAppGpo(parameters);
            }
            throw new ArgumentException("No kind of GPO was named: give -LocalGpo, -Controller, -FileGpo or a farm's parameters.");
        }
    }
}

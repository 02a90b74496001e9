/*
 * Loads a scope's policies from XML when it is constructed and on Refresh, and writes them back on
 * Save. The data lives either in a file in the local group policy folder or in the stream the
 * descriptor hands out, depending on the storage type the descriptor reports for the machine or
 * session side. Every Load replaces the Policies dictionary with freshly built Policy objects, so
 * references kept from before a Load no longer belong to the scope. Save writes only configured
 * settings and then calls the descriptor's own Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Obrotro.GroupPolicy.DataModel.Filter;
using Obrotro.GroupPolicy.PsProvider;
using Obrotro.GroupPolicy.PsProvider.GpoTypes;
using Obrotro.GroupPolicy.Stubs;

namespace Obrotro.GroupPolicy.DataModel
{
    /// <summary>
    /// The machine ("Computer") or session ("User") part of a GPO, kept as one XML document in
    /// the storage its descriptor names: its policies with their configured settings and filters.
    /// </summary>
    public class Scope : IScope
    {
        /// <summary>
        /// Load adds a policy of this name whenever the XML lacks one, so every scope holds at
        /// least this policy.
        /// </summary>
        internal const String Unfiltered = "Unfiltered";
        private const String LocalGpoFile = "Policies.xml";

        private readonly IDescriptor _descriptor;
        private readonly Boolean _machine;

        public Scope(String name, IDescriptor descriptor, Boolean machine)
        {
            Name = name;
            _descriptor = descriptor;
            _machine = machine;
            SupportedVersions = new VersionToken(descriptor.SupportedVersions());
            Load();
        }

        public String Name { get; }

        public IDictionary<String, Policy> Policies { get; private set; }

        public VersionToken SupportedVersions { get; }

        public void Save()
        {
            Log.Tracer.TraceInformation("Scope.cs-45 " + Name);
            // NotConfigured settings are left out, so after a reload they come back at their
            // defaults, just as Load creates them.
            var root = new XElement("Scope", Policies.Select(p => new XElement("Policy",
                new XAttribute("Name", p.Key),
                p.Value.Settings.Values.Where(s => s.State != SettingState.NotConfigured).Select(WriteSetting),
                p.Value.Filters.Select(n => new XElement("Filter",
                    new XAttribute("Type", n.Definition.Name),
                    new XAttribute("Name", n.Filter.Name),
                    n.Filter.Value)))));

            if (Storage == GpoStorage.LocalGpo)
            {
                root.Save(Path.Combine(LocalGroupPolicy.GetFolder(_machine), LocalGpoFile));
            }
            else
            {
                var stream = (Stream)Gpo;
                // Truncating first keeps the tail of a longer earlier document from following the
                // new one, and rewinding afterwards lets the next Read start from the beginning.
                stream.SetLength(0);
                root.Save(stream);
                stream.Position = 0;
            }
            _descriptor.Save();
        }

        public void Refresh(Boolean reload)
        {
            Log.Tracer.TraceInformation("Scope.cs-68 " + Name + " " + reload);
            if (reload)
            {
                // Only a reload asks the descriptor to fetch its data again; otherwise Load
                // re-reads what the descriptor already holds.
                _descriptor.Refresh();
            }
            Load();
        }

        private GpoStorage Storage => (GpoStorage)(_machine ? _descriptor.GetMachineType() : _descriptor.GetSessionType());

        private Object Gpo => _machine ? _descriptor.GetMachineGpo() : _descriptor.GetSessionGpo();

        /// <summary>
        /// An empty stream or a missing file gives the "Unfiltered" policy alone, nothing
        /// configured.
        /// </summary>
        private void Load()
        {
            Policies = new Dictionary<String, Policy>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in Read()?.Elements("Policy") ?? Enumerable.Empty<XElement>())
            {
                var policy = new Policy(SupportedVersions);
                foreach (var setting in element.Elements("Setting"))
                {
                    // A setting name missing from this policy's catalogue, for example one outside
                    // the supported versions, is skipped without error.
                    if (policy.Settings.TryGetValue((String)setting.Attribute("Name"), out var target))
                    {
                        // The state is set before ReadValue because a NotConfigured state resets
                        // the value; ReadValue writes fields directly, so it leaves the parsed
                        // state alone.
                        target.State = Enum.Parse<SettingState>((String)setting.Attribute("State"));
                        target.ReadValue(setting);
                    }
                }
                foreach (var filter in element.Elements("Filter"))
                {
                    policy.Filters.Add(new PolicyFilter((String)filter.Attribute("Name"), (String)filter.Attribute("Type"), filter.Value));
                }
                // With a repeated policy name the last element wins, since the indexer overwrites.
                Policies[(String)element.Attribute("Name")] = policy;
            }
            if (!Policies.ContainsKey(Unfiltered))
            {
                Policies[Unfiltered] = new Policy(SupportedVersions);
            }
        }

        private XElement Read()
        {
            if (Storage == GpoStorage.LocalGpo)
            {
                var file = Path.Combine(LocalGroupPolicy.GetFolder(_machine), LocalGpoFile);
                // A missing or zero-length file reads as null, which Load treats as no policies.
                return File.Exists(file) && new FileInfo(file).Length > 0 ? XElement.Load(file) : null;
            }
            var stream = (Stream)Gpo;
            if (stream.Length == 0)
            {
                return null;
            }
            // Rewinding before and after the load reads the whole stream whatever its position and
            // leaves it ready for the next reader.
            stream.Position = 0;
            var root = XElement.Load(stream);
            stream.Position = 0;
            return root;
        }

        private static XElement WriteSetting(Setting setting)
        {
            var element = new XElement("Setting", new XAttribute("Name", setting.Name), new XAttribute("State", setting.State));
            setting.WriteValue(element);
            return element;
        }
    }
}

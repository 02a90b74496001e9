/*
 * Builds a policy from the setting catalogue, limited to the settings the version token covers and
 * keyed by name without regard to case. It also builds a filter collection for the same versions.
 * Clone gives a copy whose settings and filters are cloned, not shared with the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.GroupPolicy.DataModel.Filter;

namespace Obrotro.GroupPolicy.DataModel
{
    /// <summary>
    /// A policy: the catalogue's settings that the GPO's versions cover, and its filters.
    /// </summary>
    public class Policy : ICloneable
    {
        public Policy(VersionToken versions)
        {
            Settings = ToDictionary(SettingCatalogue.Create(versions));
            Filters = new FilterCollection(versions);
        }

        public IDictionary<String, Setting> Settings { get; private set; }

        public FilterCollection Filters { get; private set; }

        public Object Clone()
        {
            var copy = (Policy)MemberwiseClone();
            copy.Settings = ToDictionary(Settings.Values.Select(s => (Setting)s.Clone()));
            copy.Filters = Filters.Clone();
            return copy;
        }

        private static IDictionary<String, Setting> ToDictionary(IEnumerable<Setting> settings)
        {
            // A repeated name, even one differing only in case, makes ToDictionary throw.
            return settings.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
        }
    }
}

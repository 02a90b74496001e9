/*
 * Parses a spec of semicolon-separated P and S parts into two version lists and tells whether a
 * filter type's or a setting's versions overlap the matching list. A missing part, or one whose
 * list contains *, leaves the list null, which covers everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.GroupPolicy.DataModel
{
    /// <summary>
    /// The versions a GPO supports, as its descriptor gives them: "P=XD;S=XD" names the versions
    /// whose filter types (P) and settings (S) it shows; "*" stands for all.
    /// </summary>
    public class VersionToken
    {
        // Null means every version.
        private readonly String[] _policies;
        private readonly String[] _settings;

        public VersionToken(String spec)
        {
            foreach (var part in (spec ?? String.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var pair = part.Split('=', 2, StringSplitOptions.TrimEntries);
                // A part without an equals sign yields an empty list, which covers nothing:
                // "P;S=XD" hides every filter type while settings keep XD.
                var versions = pair.Length > 1 ? pair[1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : new String[0];
                var set = versions.Contains("*") ? null : versions;
                if (pair[0].Equals("P", StringComparison.OrdinalIgnoreCase))
                {
                    _policies = set;
                }
                else if (pair[0].Equals("S", StringComparison.OrdinalIgnoreCase))
                {
                    _settings = set;
                }
            }
        }

        public Boolean CoversFilter(IEnumerable<String> versions) => Covers(_policies, versions);

        public Boolean CoversSetting(IEnumerable<String> versions) => Covers(_settings, versions);

        private static Boolean Covers(String[] supported, IEnumerable<String> versions)
        {
            // Names compare without regard to case, and an empty versions list is covered only
            // when the supported list is null.
            return supported == null || versions.Any(v => supported.Contains(v, StringComparer.OrdinalIgnoreCase));
        }

        public override String ToString()
        {
            return "P=" + (_policies == null ? "*" : String.Join(",", _policies)) + ";S=" + (_settings == null ? "*" : String.Join(",", _settings));
        }
    }
}

using System;
using System.Collections.Generic;

namespace Obrotro.GroupPolicy.DataModel
{
    /// <summary>
    /// One part of a GPO, "Computer" or "User": its policies by name, read from and written back
    /// to the storage of the GPO's descriptor.
    /// </summary>
    public interface IScope
    {
        String Name { get; }

        IDictionary<String, Policy> Policies { get; }

        VersionToken SupportedVersions { get; }

        void Save();

        /// <summary>
        /// Reads the policies again, dropping unsaved changes; with reload the descriptor first
        /// fetches its storage anew.
        /// </summary>
        void Refresh(Boolean reload);
    }
}

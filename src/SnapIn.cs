using System.ComponentModel;
using System.Management.Automation;

namespace Obrotro.GroupPolicy.PsProvider
{
    /// <summary>
    /// Contains the .Net type name mapping for the Obrotro.Common.GroupPolicy PSSnapin
    /// that is also used during registration of the snap in in the registry.
    /// </summary>
    [RunInstaller(true)]
    public class SnapIn : PSSnapIn
    {
        #region Implementation of PSSnapIn

        /// <summary>
        /// Gets the description of this Windows PowerShell snap-in.
        /// </summary>
        public override string Description => "Obrotro Group Policy Provider";

        /// <summary>
        /// Gets the name of this Windows PowerShell snap-in.
        /// </summary>
        public override string Name { get; } = "Obrotro.Common.GroupPolicy";

        /// <summary>
        /// Gets the vendor of this Windows PowerShell snap-in.
        /// </summary>
        public override string Vendor => "Obrotro Systems, Inc.";

        #endregion
    }
}

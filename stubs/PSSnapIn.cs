// Stand-in for Windows PowerShell's snap-in base class, which PowerShell 7 no longer has. A
// subclass names a snap-in that the Add-PSSnapin stand-in can find among the loaded assemblies.
namespace System.Management.Automation
{
    public abstract class PSSnapIn
    {
        public abstract string Name { get; }

        public abstract string Vendor { get; }

        public abstract string Description { get; }
    }
}

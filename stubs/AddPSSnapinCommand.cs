// Stand-in for Windows PowerShell's Add-PSSnapin cmdlet, which PowerShell 7 no longer has: for each
// name it finds the loaded PSSnapIn subclass of that name and imports its assembly as a module.
using System;
using System.Linq;
using System.Management.Automation;
using System.Reflection;

namespace Obrotro.GroupPolicy.Stubs
{
    [Cmdlet(VerbsCommon.Add, "PSSnapin")]
    public class AddPSSnapinCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true)]
        public string[] Name { get; set; }

        protected override void ProcessRecord()
        {
            foreach (var name in Name)
            {
                var assembly = FindSnapInAssembly(name);
                if (assembly == null)
                {
                    WriteError(new ErrorRecord(
                        new PSArgumentException($"No snap-in named '{name}' is loaded in this process."),
                        "SnapInNotFound",
                        ErrorCategory.ResourceUnavailable,
                        name));
                }
                else if (!IsImported(assembly))
                {
                    // If the snap-in's assembly is already imported, this skips it without a word.
                    // Windows PowerShell's Add-PSSnapin instead reports an error for a snap-in
                    // that is already added.
                    InvokeCommand.InvokeScript("Import-Module -Name $args[0] -Global", assembly.Location);
                }
            }
        }

        /// <summary>
        /// Only assemblies already loaded in the process are searched, whereas the Windows cmdlet
        /// finds snap-ins that are registered on the machine.
        /// </summary>
        private static Assembly FindSnapInAssembly(string name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (Exception)
                {
                    continue;
                }

                foreach (var type in types)
                {
                    if (!type.IsAbstract && typeof(PSSnapIn).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null
                        && string.Equals(((PSSnapIn)Activator.CreateInstance(type)).Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return assembly;
                    }
                }
            }

            return null;
        }

        private bool IsImported(Assembly assembly)
        {
            return InvokeCommand.InvokeScript("Get-Module -All")
                .Select(result => result.BaseObject as PSModuleInfo)
                .Any(module => module != null
                    && (module.ImplementingAssembly == assembly
                        || string.Equals(module.Path, assembly.Location, StringComparison.OrdinalIgnoreCase)));
        }
    }
}

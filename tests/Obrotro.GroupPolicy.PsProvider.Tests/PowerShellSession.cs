using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Xunit;

// Sessions point the process's environment at their own folders, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.GroupPolicy.PsProvider.Tests
{
    /// <summary>
    /// PowerShell in this process with the stubs and the provider imported as a user does, over a
    /// fresh folder for the user's config, data and temp folders; a class fixture, one a test class.
    /// The farm library lies where the provider probes for it, so the farm's default drive exists.
    /// </summary>
    public sealed class PowerShellSession : IDisposable
    {
        private static readonly string BaseTemp = Path.GetTempPath();
        private readonly Runspace _runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());

        static PowerShellSession() =>
            File.Copy(Output("PSE.FarmGpo.dll"), @"Obrotro\Group Policy\Management\Extensions\PSE.FarmGpo.dll", true);

        public PowerShellSession()
        {
            Root = Directory.CreateDirectory(Path.Combine(BaseTemp, "GroupPolicyTests-" + Guid.NewGuid().ToString("N"))).FullName;
            foreach (var name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "TMPDIR" })
                Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(Root, name)).FullName);
            _runspace.Open();
            Run("Import-Module $args", Output("Obrotro.GroupPolicy.Stubs.dll"), Output("Obrotro.GroupPolicy.PsProvider.dll"));
        }

        public string Root { get; }

        /// <summary>The errors that the last script wrote.</summary>
        public IReadOnlyList<ErrorRecord> Errors { get; private set; } = Array.Empty<ErrorRecord>();

        /// <summary>A file of the test output folder, where the built assemblies are.</summary>
        public static string Output(string file) => Path.Combine(AppContext.BaseDirectory, file);

        /// <summary>Runs a script with $args, keeping the errors it writes in Errors.</summary>
        public Collection<PSObject> Invoke(string script, params object[] args)
        {
            using var shell = PowerShell.Create();
            shell.Runspace = _runspace;
            shell.AddScript(script);
            Array.ForEach(args, arg => shell.AddArgument(arg));
            try { return shell.Invoke(); }
            finally { Errors = shell.Streams.Error.ToList(); }
        }

        /// <summary>As Invoke, but throws if the script wrote an error.</summary>
        public Collection<PSObject> Run(string script, params object[] args)
        {
            var results = Invoke(script, args);
            return Errors.Count == 0 ? results : throw new InvalidOperationException(string.Join(Environment.NewLine, Errors));
        }

        public void Dispose()
        {
            _runspace.Dispose();
            Directory.Delete(Root, true);
        }
    }
}

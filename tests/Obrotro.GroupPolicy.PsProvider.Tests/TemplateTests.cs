/*
 * Exercises the template import and export cmdlets through a shared PowerShell session fixture.
 * The constructor wipes the template store under the session root and makes a new uniquely named
 * work folder, so each test starts from an empty store. Helpers write input files into the work
 * folder, read stored templates back by name and reduce a single recorded error to its id. The
 * tests then check round trips, error handling that keeps going, and how the NoClobber, Force and
 * WhatIf switches treat existing targets.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Obrotro.GroupPolicy.PsProvider.Tests
{
    /// <summary>
    /// Import-CtxGPTemplate and Export-CtxGPTemplate over an empty template store and a fresh
    /// folder of template files for each test.
    /// </summary>
    public class TemplateTests : IClassFixture<PowerShellSession>
    {
        /// <summary>
        /// Its Name "t1" sets the stored file name t1.gpt, while the LocalizedName "First" shows up
        /// in the already-exists message.
        /// </summary>
        private const string T1 = "<Template Name=\"t1\" LocalizedName=\"First\"><A>1</A></Template>";
        private readonly PowerShellSession _session;
        private readonly string _store;
        private readonly string _work;

        public TemplateTests(PowerShellSession session)
        {
            _session = session;
            _store = Path.Combine(session.Root, "XDG_CONFIG_HOME", "Obrotro", "GroupPolicy", "Templates");
            // Deleting the store recursively gives every test an empty template store.
            if (Directory.Exists(_store)) Directory.Delete(_store, true);
            // The GUID in "N" format gives each test its own folder under the session root.
            _work = Directory.CreateDirectory(Path.Combine(session.Root, Guid.NewGuid().ToString("N"))).FullName;
        }

        private string Write(string name, string text)
        {
            var path = Path.Combine(_work, name);
            File.WriteAllText(path, text);
            return path;
        }

        private string Stored(string name) => File.ReadAllText(Path.Combine(_store, name + ".gpt"));

        /// <summary>
        /// Asserts that exactly one error was recorded and keeps only the part of its
        /// FullyQualifiedErrorId before the first comma.
        /// </summary>
        private string ErrorId() => Assert.Single(_session.Errors).FullyQualifiedErrorId.Split(',')[0];

        [Fact]
        public void ExportedTemplateImportsAgain()
        {
            var imported = _session.Run("Import-CtxGPTemplate $args[0]", Write("in.gpt", T1)).Single();
            Assert.Equal("First", imported.Properties["LocalizedName"].Value);
            var stored = Stored("t1");
            Directory.CreateDirectory(Path.Combine(_work, "sub"));

            // Exporting to "out" produces out.gpt, which is read back below, while exporting to
            // the existing "sub" folder writes t1.gpt inside it.
            _session.Run("Export-CtxGPTemplate t1 $args[0]; Export-CtxGPTemplate t1 $args[1]", Path.Combine(_work, "out"), Path.Combine(_work, "sub"));

            Assert.Contains("<A>1</A>", File.ReadAllText(Path.Combine(_work, "sub", "t1.gpt")));
            // Emptying the store before re-importing out.gpt shows that the exported file rebuilds
            // identical stored content.
            Directory.Delete(_store, true);
            _session.Run("Import-CtxGPTemplate $args[0]", Path.Combine(_work, "out.gpt"));
            Assert.Equal(stored, Stored("t1"));
        }

        [Fact]
        public void ImportContinuesPastAMissingPathAndAFileThatIsNotATemplate()
        {
            Write("t1.gpt", T1);
            Write("t2.gpt", "<Template Name=\"t2\"/>");

            // The missing path yields PathNotFound and bad.txt yields ImportFailed, yet the
            // wildcard after them still imports t1 and t2.
            var names = _session.Invoke("Import-CtxGPTemplate $args", Path.Combine(_work, "missing.gpt"), Write("bad.txt", "not xml"), Path.Combine(_work, "t*.gpt"))
                .Select(t => t.Properties["Name"].Value);

            Assert.Equal(new[] { "t1", "t2" }, names);
            Assert.Equal(new[] { "PathNotFound", "ImportFailed" }, _session.Errors.Select(e => e.FullyQualifiedErrorId.Split(',')[0]));
            Assert.Equal(new[] { "t1.gpt", "t2.gpt" }, Directory.GetFiles(_store).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void ImportOfAStoredNameSkipsFailsOrOverwrites()
        {
            _session.Run("Import-CtxGPTemplate $args[0]", Write("t1.gpt", T1));
            var stored = Stored("t1");
            var newer = Write("newer.gpt", T1.Replace("<A>1</A>", "<A>2</A>"));

            // With -NoClobber nothing is output, and the stored copy stays unchanged.
            Assert.Empty(_session.Invoke("Import-CtxGPTemplate $args[0] -NoClobber", newer));
            Assert.Equal("API 'First' already exists.", Assert.Single(_session.Errors).Exception.Message);
            Assert.Equal(stored, Stored("t1"));

            // Even without -NoClobber, a stored name is refused unless -Force is given.
            _session.Invoke("Import-CtxGPTemplate $args[0]", newer);
            Assert.Contains("'t1'", Assert.Single(_session.Errors).Exception.Message);
            Assert.Equal(stored, Stored("t1"));

            _session.Run("Import-CtxGPTemplate $args[0] -Force", newer);
            Assert.Contains("<A>2</A>", Stored("t1"));
        }

        [Fact]
        public void ExportRefusesUnknownNamesAndExistingFilesUnlessForced()
        {
            _session.Run("Import-CtxGPTemplate $args[0]", Write("t1.gpt", T1));

            _session.Invoke("Export-CtxGPTemplate x $args[0]", Path.Combine(_work, "x.gpt"));
            Assert.Equal("API 'x' not found.", Assert.Single(_session.Errors).Exception.Message);
            Assert.False(File.Exists(Path.Combine(_work, "x.gpt")));

            var target = Write("target.gpt", "old");
            _session.Invoke("Export-CtxGPTemplate t1 $args[0] -NoClobber", target);
            Assert.Equal("NoClobber", ErrorId());
            Assert.Equal("old", File.ReadAllText(target));

            // Making the target read-only shows that -Force clears that attribute before it
            // overwrites.
            File.SetAttributes(target, FileAttributes.ReadOnly);
            _session.Run("Export-CtxGPTemplate t1 $args[0] -Force", target);
            Assert.False(File.GetAttributes(target).HasFlag(FileAttributes.ReadOnly));
            Assert.Contains("<A>1</A>", File.ReadAllText(target));

            // -WhatIf must not create the target file.
            _session.Run("Export-CtxGPTemplate t1 $args[0] -WhatIf", Path.Combine(_work, "whatif.gpt"));
            Assert.False(File.Exists(Path.Combine(_work, "whatif.gpt")));
        }
    }
}

/*
 * Exercises Copy-Item and Move-Item on the group policy provider: whole policies, single filters,
 * entries of a list setting, and copies between a controller drive and a file GPO drive. The
 * constructor rewrites the controller's Machine.xml, deletes Session.xml and remounts X:, so every
 * test starts from the same data. MountFile adds the file-backed drive F: for the cross-drive
 * cases. Names and List read the tree back, and the checks on the files on disk show what each
 * operation saved.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Obrotro.GroupPolicy.PsProvider.Tests
{
    /// <summary>
    /// Copy-Item and Move-Item on X:, a controller drive whose computer scope holds P1 (a list
    /// a,b and a ClientIP filter F1) and an empty P2, mounted afresh for each test.
    /// </summary>
    public class CopyTests : IClassFixture<PowerShellSession>
    {
        /// <summary>
        /// Entries under this path are named by their 1-based position, so the starting list a,b
        /// has the children 1 and 2.
        /// </summary>
        private const string Values = @"X:\Computer\P1\Settings\TrustedServers\Values";
        private readonly PowerShellSession _session;
        private readonly string _controller;

        public CopyTests(PowerShellSession session)
        {
            _session = session;
            // This is the folder the controller drive for localhost reads and writes; the checks
            // on Machine.xml below read the saved results from it.
            _controller = Directory.CreateDirectory(Path.Combine(session.Root, "TMPDIR", "GroupPolicyControllers", "localhost")).FullName;
            // File.Delete does not throw when the file is missing. Without Session.xml the User
            // scope starts empty apart from Unfiltered.
            File.Delete(Path.Combine(_controller, "Session.xml"));
            File.WriteAllText(Path.Combine(_controller, "Machine.xml"),
                "<Scope><Policy Name=\"P1\"><Setting Name=\"TrustedServers\" State=\"Allowed\"><Value>a</Value><Value>b</Value></Setting>" +
                "<Filter Type=\"ClientIP\" Name=\"F1\">10.0.0.*</Filter></Policy><Policy Name=\"P2\"/></Scope>");
            // Removing X and F first (ignoring errors when they are not mounted) makes the new X:
            // read the rewritten Machine.xml, and leaves no F: from an earlier test.
            _session.Run(@"Get-PSDrive X, F -ErrorAction Ignore | Remove-PSDrive
                New-PSDrive X -PSProvider ObrotroGroupPolicy -Root \ -Controller localhost");
        }

        /// <summary>
        /// The names are sorted so the asserts do not depend on the order the provider lists them
        /// in.
        /// </summary>
        private string[] Names(string path) =>
            _session.Run("Get-ChildItem $args[0] | ForEach-Object PSChildName", path).Select(o => o.ToString()).OrderBy(n => n).ToArray();

        /// <summary>
        /// Joins the current TrustedServers values with commas, giving "a,b" at the start of a
        /// test.
        /// </summary>
        private string List() => string.Join(",", _session.Run(@"(Get-ItemProperty X:\Computer\P1\Settings\TrustedServers).Values"));

        private string MountFile(string xml = null)
        {
            var file = Path.Combine(_session.Root, "gpo.xml");
            // A null xml deletes the file, so F: starts from a missing file; otherwise the given
            // XML is the file's content. The -Computer switch limits the drive to the computer
            // scope.
            if (xml == null) File.Delete(file); else File.WriteAllText(file, xml);
            _session.Run(@"New-PSDrive F -PSProvider ObrotroGroupPolicy -Root \ -FileGpo $args[0] -Computer -Xml", file);
            return file;
        }

        [Fact]
        public void CopiedPolicyIsAClone()
        {
            // Only the copy's IdleTimeout changes; the source policy must keep NotConfigured,
            // which shows the copy shares no setting objects with its source.
            _session.Run(@"Copy-Item X:\Computer\Unfiltered X:\Computer\Copy1
                Set-ItemProperty X:\Computer\Copy1\Settings\IdleTimeout -Name Value -Value 9");

            Assert.Equal("NotConfigured", _session.Run(@"(Get-ItemProperty X:\Computer\Unfiltered\Settings\IdleTimeout).State").Single().ToString());
            // The new policy is saved to the controller's Machine.xml straight away.
            Assert.Contains("<Policy Name=\"Copy1\">", File.ReadAllText(Path.Combine(_controller, "Machine.xml")));
        }

        [Fact]
        public void WildcardCopiesEachPolicyUnderItsNameAndPassesThemThrough()
        {
            // P* matches P1 and P2 but not Unfiltered. The destination is the User scope itself,
            // so each copy keeps its own name.
            var paths = _session.Run(@"Copy-Item X:\Computer\P* X:\User -PassThru | ForEach-Object PSPath").Select(p => p.ToString());

            // PSPath is provider-qualified, so the part before "::" is cut off before comparing.
            Assert.Equal(new[] { "X:/User/P1", "X:/User/P2" }, paths.Select(p => p.Substring(p.IndexOf("::") + 2)));
            // The User scope held only Unfiltered before the copy, because Session.xml was
            // deleted.
            Assert.Equal(new[] { "P1", "P2", "Unfiltered" }, Names(@"X:\User"));
            // The copied P1 brings its filter F1 along.
            Assert.Equal(new[] { "F1" }, Names(@"X:\User\P1\Filters"));
        }

        [Fact]
        public void CopyOntoExistingNameNeedsForce()
        {
            // Invoke is used where an error is expected; the errors are then read from
            // _session.Errors instead of failing the run.
            _session.Invoke(@"Copy-Item X:\Computer\P1 X:\Computer\P2");
            Assert.Equal("An item at 'X:/Computer/P2' already exists.", Assert.Single(_session.Errors).Exception.Message);
            // The refused copy leaves P2 unchanged, still with no filters.
            Assert.Empty(Names(@"X:\Computer\P2\Filters"));

            // With -Force the copy replaces P2 with P1's contents, including F1.
            _session.Run(@"Copy-Item X:\Computer\P1 X:\Computer\P2 -Force");
            Assert.Equal(new[] { "F1" }, Names(@"X:\Computer\P2\Filters"));
        }

        [Fact]
        public void MoveRenamesPolicy()
        {
            // Moving inside one scope renames P1 to Moved, and its filters go with it.
            _session.Run(@"Move-Item X:\Computer\P1 X:\Computer\Moved");

            Assert.Equal(new[] { "Moved", "P2", "Unfiltered" }, Names(@"X:\Computer"));
            Assert.Equal(new[] { "F1" }, Names(@"X:\Computer\Moved\Filters"));
        }

        [Fact]
        public void CopyAndMoveToAnotherDriveSaveBothDrives()
        {
            var file = MountFile();

            // The copy leaves P1 on X:, while the move takes P2 off X:. Both drives must be saved,
            // as the checks on the two files below show.
            _session.Run(@"Copy-Item X:\Computer\P1 F:\Computer\P3; Move-Item X:\Computer\P2 F:\Computer\P4");

            var saved = File.ReadAllText(file);
            Assert.Contains("<Policy Name=\"P3\">", saved);
            // P4 comes from the empty P2, so no closing ">" is expected; an empty policy may be
            // written as a self-closing element.
            Assert.Contains("<Policy Name=\"P4\"", saved);
            var machine = File.ReadAllText(Path.Combine(_controller, "Machine.xml"));
            Assert.Contains("<Policy Name=\"P1\">", machine);
            Assert.DoesNotContain("\"P2\"", machine);
        }

        [Fact]
        public void ListCopyAppendsOrInsertsAndMovesToEitherEnd()
        {
            // Copying entry 1 (a) onto the list itself appends it: a,b becomes a,b,a.
            _session.Run($@"Copy-Item {Values}\1 {Values}");
            Assert.Equal("a,b,a", List());

            // Copying entry 2 (b) onto entry 1 inserts it before that entry: a,b,a becomes
            // b,a,b,a.
            _session.Run($@"Copy-Item {Values}\2 {Values}\1");
            Assert.Equal("b,a,b,a", List());

            // After resetting the list to a,b,c, moving entry 1 onto the list moves it to the end:
            // b,c,a.
            _session.Run($@"Set-ItemProperty X:\Computer\P1\Settings\TrustedServers -Name Values -Value a,b,c
                Move-Item {Values}\1 {Values}");
            Assert.Equal("b,c,a", List());

            // Moving entry 3 (a) onto entry 1 puts it first: b,c,a becomes a,b,c.
            _session.Run($@"Move-Item {Values}\3 {Values}\1");
            Assert.Equal("a,b,c", List());

            // Position 0 names no entry, so the move fails with an error that starts with "Items
            // at ", and the list stays a,b,c.
            _session.Invoke($@"Move-Item {Values}\1 {Values}\0");
            Assert.StartsWith("Items at ", Assert.Single(_session.Errors).Exception.Message);
            Assert.Equal("a,b,c", List());
        }

        [Fact]
        public void FilterCopiesUnderNewName()
        {
            // The last part of the destination path names a new filter F2 under P2, and -PassThru
            // returns its path.
            var path = _session.Run(@"Copy-Item X:\Computer\P1\Filters\F1 X:\Computer\P2\Filters\F2 -PassThru | ForEach-Object PSPath").Single();

            Assert.EndsWith("X:/Computer/P2/Filters/F2", path.ToString());
            Assert.Equal(new[] { "F1" }, Names(@"X:\Computer\P1\Filters"));
            var copy = _session.Run(@"Get-Item X:\Computer\P2\Filters\F2").Single();
            // The copy keeps the source's type and value; only its name changes.
            Assert.Equal("ClientIP", copy.Properties["Type"].Value.ToString());
            Assert.Equal("10.0.0.*", copy.Properties["Value"].Value);
        }

        [Fact]
        public void WorkerGroupFilterGoesToFileGpoButNotToController()
        {
            // F: holds a WorkerGroup filter W1, which this test then tries to copy to each kind of
            // drive.
            MountFile("<Scope><Policy Name=\"P1\"><Filter Type=\"WorkerGroup\" Name=\"W1\">wg</Filter></Policy></Scope>");

            // A controller drive refuses a worker group filter and reports this message; nothing
            // is added to P2.
            _session.Invoke(@"Copy-Item F:\Computer\P1\Filters\W1 X:\Computer\P2\Filters");
            Assert.Equal("Destination filter 'Worker group' is valid only for GPO destinations.", Assert.Single(_session.Errors).Exception.Message);
            Assert.Empty(Names(@"X:\Computer\P2\Filters"));

            // Inside the file GPO drive the same filter copies without error.
            _session.Run(@"Copy-Item F:\Computer\P1\Filters\W1 F:\Computer\Unfiltered\Filters");
            Assert.Equal(new[] { "W1" }, Names(@"F:\Computer\Unfiltered\Filters"));
        }

        [Fact]
        public void FilterOfATypeCopiesOnlyToThatType()
        {
            // Filters\ClientIP lists only ClientIP filters; copying from it into the same type's
            // folder of another policy works.
            _session.Run(@"Copy-Item X:\Computer\P1\Filters\ClientIP\F1 X:\Computer\P2\Filters\ClientIP");
            Assert.Equal(new[] { "F1" }, Names(@"X:\Computer\P2\Filters\ClientIP"));

            // A ClientIP filter copied into the User type's folder fails with the same kind of
            // message, and no filter is added.
            _session.Invoke(@"Copy-Item X:\Computer\P1\Filters\ClientIP\F1 X:\Computer\Unfiltered\Filters\User");
            Assert.Equal("Destination filter 'Client IP address' is valid only for GPO destinations.", Assert.Single(_session.Errors).Exception.Message);
            Assert.Empty(Names(@"X:\Computer\Unfiltered\Filters"));
        }

        [Fact]
        public void CopyToInvalidDestinationStops()
        {
            // The copy error is terminating: the catch block runs and 'continued' is never output,
            // so Single finds only the message. The message shows the paths with forward slashes.
            var result = _session.Run(@"try { Copy-Item X:\Computer\P1\Filters\F1 X:\Computer\P2\Settings; 'continued' }
                catch { $_.Exception.Message }").Single();

            Assert.Equal("Items at 'X:/Computer/P1/Filters/F1' cannot be copied to 'X:/Computer/P2/Settings'.", result.ToString());
        }
    }
}

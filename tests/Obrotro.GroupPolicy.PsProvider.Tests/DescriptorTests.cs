/*
 * Covers each kind of drive source: local GPO, controller, file GPO and legacy farm. Each test
 * changes LogonBanner in one scope's Unfiltered policy through one drive and reads it back through
 * another drive, or after a remount. It then checks the file the change was saved to. Change and
 * Read take the drive and scope as $args[0] and $args[1]; Change also takes the new value as
 * $args[2].
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Xunit;

namespace Obrotro.GroupPolicy.PsProvider.Tests
{
    public class DescriptorTests : IClassFixture<PowerShellSession>
    {
        /// <summary>
        /// For example, ("XD", "Computer", "controller") sets
        /// XD:\Computer\Unfiltered\Settings\LogonBanner to the value controller.
        /// </summary>
        private const string Change = @"Set-ItemProperty ""$($args[0]):\$($args[1])\Unfiltered\Settings\LogonBanner"" -Name Value -Value $args[2]";
        private const string Read = @"(Get-ItemProperty ""$($args[0]):\$($args[1])\Unfiltered\Settings\LogonBanner"").Value";
        private readonly PowerShellSession _session;

        public DescriptorTests(PowerShellSession session) => _session = session;

        /// <summary>
        /// BaseObject unwraps the PSObject, so the value compares equal to a plain string.
        /// </summary>
        private object ReadBanner(string drive, string scope) => _session.Run(Read, drive, scope).Single().BaseObject;

        [Fact]
        public void LocalGpoChangesAreSeenThroughANewDrive()
        {
            // The change goes through the LocalGpo drive, and the new drive L2 on the same local
            // store must see it.
            _session.Run(Change, "LocalGpo", "User", "local");
            _session.Run(@"New-PSDrive -Name L2 -PSProvider ObrotroGroupPolicy -Root \ -LocalGpo x");
            Assert.Equal("local", ReadBanner("L2", "User"));
            // The User scope of the local GPO is stored in this file under the session's
            // XDG_DATA_HOME folder.
            Assert.True(File.Exists(Path.Combine(_session.Root, "XDG_DATA_HOME", "GroupPolicy", "User", "Policies.xml")));
        }

        [Fact]
        public void ControllerSavesThroughItsStoreAndRefreshes()
        {
            // Both drives point at controller localhost, one with a logging id and one without.
            _session.Run(@"New-PSDrive -Name XD -PSProvider ObrotroGroupPolicy -Root \ -Controller localhost -LoggingId ([guid]::NewGuid())
                New-PSDrive -Name XD2 -PSProvider ObrotroGroupPolicy -Root \ -Controller localhost");
            _session.Run(Change, "XD", "Computer", "controller");
            // XD2 loaded its data before the change, so Refresh is needed to read the store again.
            _session.Run(@"(Get-PSDrive XD2).Refresh()");
            Assert.Equal("controller", ReadBanner("XD2", "Computer"));
            // Changes to the Computer scope go to the controller's Machine.xml.
            Assert.Contains("controller", File.ReadAllText(Path.Combine(_session.Root, "TMPDIR", "GroupPolicyControllers", "localhost", "Machine.xml")));
        }

        [Fact]
        public void FileGpoHoldsOnlyThePartItsSwitchNames()
        {
            var computer = Path.Combine(_session.Root, "computer.xml");
            var user = Path.Combine(_session.Root, "user.xml");
            _session.Run(@"New-PSDrive -Name FC -PSProvider ObrotroGroupPolicy -Root \ -FileGpo $args[0] -Computer -Xml
                New-PSDrive -Name FU -PSProvider ObrotroGroupPolicy -Root \ -FileGpo $args[1] -User -Xml", computer, user);
            // Each drive lists only the scope its switch names.
            Assert.Equal(new[] { "Computer" }, _session.Run(@"Get-ChildItem FC:\ | % PSChildName").Select(o => o.ToString()));
            Assert.Equal(new[] { "User" }, _session.Run(@"Get-ChildItem FU:\ | % PSChildName").Select(o => o.ToString()));
            // Mounting a missing file does not create it; only a save writes it.
            Assert.False(File.Exists(computer));

            _session.Run(Change, "FC", "Computer", "file");
            // The remount reads only from the file, so finding "file" proves the change was saved
            // there.
            _session.Run(@"Remove-PSDrive FC
                New-PSDrive -Name FC -PSProvider ObrotroGroupPolicy -Root \ -FileGpo $args[0] -Computer -Xml", computer);
            Assert.Equal("file", ReadBanner("FC", "Computer"));
        }

        [Fact]
        public void AFileGpoWithoutXmlFailsToMount()
        {
            _session.Invoke(@"New-PSDrive -Name NX -PSProvider ObrotroGroupPolicy -Root \ -FileGpo $args[0] -Computer", Path.Combine(_session.Root, "nx.xml"));
            // Without -Xml the mount fails with NotSupportedException, found either as the error's
            // exception or as its inner exception.
            Assert.IsType<NotSupportedException>(Assert.Single(_session.Errors).Exception.InnerException ?? _session.Errors[0].Exception);
        }

        [Fact]
        public void LegacyFarmDefaultDriveAndNewDrivesShareTheFarmStore()
        {
            // Farm is the default drive, whose FarmServer is localhost. F2 names the same server,
            // so it shares the same in-memory policy streams and sees the change without a
            // refresh; the change is also saved to the farm's Machine.xml.
            _session.Run(Change, "Farm", "Computer", "farm");
            _session.Run(@"New-PSDrive -Name F2 -PSProvider ObrotroGroupPolicy -Root \ -FarmServer localhost");
            Assert.Equal("farm", ReadBanner("F2", "Computer"));
            Assert.Contains("farm", File.ReadAllText(Path.Combine(_session.Root, "TMPDIR", "GroupPolicyFarms", "localhost", "Machine.xml")));
        }
    }
}

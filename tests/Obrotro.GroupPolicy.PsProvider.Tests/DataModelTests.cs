/*
 * Mounts the Gpo XML as file GPO drives and checks how the provider shows it. Policies appear
 * under the Computer scope, settings have typed properties, list values become child items, and
 * filters are listed both all together and by type. It also checks what a save writes back to the
 * file. Finally it checks that a controller drive named versions shows a different set of settings
 * and filter types than LocalGpo.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Obrotro.GroupPolicy.DataModel;
using Xunit;

namespace Obrotro.GroupPolicy.PsProvider.Tests
{
    public class DataModelTests : IClassFixture<PowerShellSession>
    {
        /// <summary>
        /// P1 configures all five settings and two filters of different types, while P2 is empty;
        /// the attributes use single quotes, which XML accepts.
        /// </summary>
        private const string Gpo = @"<Scope>
  <Policy Name='P1'>
    <Setting Name='ClipboardRedirection' State='Prohibited' />
    <Setting Name='IdleTimeout' State='Allowed'>3</Setting>
    <Setting Name='LogonBanner' State='Allowed'>hello</Setting>
    <Setting Name='AudioQuality' State='Allowed'>Medium</Setting>
    <Setting Name='TrustedServers' State='Allowed'><Value>a</Value><Value>b</Value></Setting>
    <Filter Type='ClientIP' Name='F1'>10.0.0.*</Filter>
    <Filter Type='User' Name='F2'>alice</Filter>
  </Policy>
  <Policy Name='P2' />
</Scope>";

        private readonly PowerShellSession _session;

        public DataModelTests(PowerShellSession session) => _session = session;

        /// <summary>
        /// The names are not sorted, so the asserts also check the order the provider lists them
        /// in.
        /// </summary>
        private string[] Names(string path) => _session.Run("Get-ChildItem $args[0] | % PSChildName", path).Select(o => o.ToString()).ToArray();

        /// <summary>
        /// Writes the XML to &lt;drive&gt;.xml under the session root and mounts it as an XML
        /// computer-scope drive. The session is shared by this class's tests, so each test mounts
        /// under its own drive name.
        /// </summary>
        private string Mount(string drive, string content)
        {
            var file = Path.Combine(_session.Root, drive + ".xml");
            File.WriteAllText(file, content);
            _session.Run("New-PSDrive -Name $args[0] -PSProvider ObrotroGroupPolicy -Root \\ -FileGpo $args[1] -Computer -Xml", drive, file);
            return file;
        }

        [Fact]
        public void AGpoFileShowsItsPoliciesSettingsAndFilters()
        {
            Mount("L", Gpo);
            // Unfiltered is listed although the file has no policy of that name.
            Assert.Equal(new[] { "P1", "P2", "Unfiltered" }, Names(@"L:\Computer"));

            // The wildcard gives one object per setting, keyed here by its Name property.
            var settings = _session.Run(@"Get-ItemProperty L:\Computer\P1\Settings\*").ToDictionary(o => (string)o.Properties["Name"].Value);
            Assert.Equal(SettingState.Prohibited, settings["ClipboardRedirection"].Properties["State"].Value);
            // Values are converted to each setting's type: the text 3 becomes the int 3, and
            // Medium becomes the AudioQuality enum value.
            Assert.Equal(3, settings["IdleTimeout"].Properties["Value"].Value);
            Assert.Equal("hello", settings["LogonBanner"].Properties["Value"].Value);
            Assert.Equal(AudioQuality.Medium, settings["AudioQuality"].Properties["Value"].Value);
            Assert.Equal(new[] { "a", "b" }, (Collection<string>)settings["TrustedServers"].Properties["Values"].Value);
            // A setting that is absent from the file is still shown, with the state NotConfigured.
            Assert.Equal(SettingState.NotConfigured, settings["RegistrationPort"].Properties["State"].Value);
            // The list entries a and b appear as the children 1 and 2.
            Assert.Equal(new[] { "1", "2" }, Names(@"L:\Computer\P1\Settings\TrustedServers\Values"));

            Assert.Equal(new[] { "F1", "F2" }, Names(@"L:\Computer\P1\Filters"));
            // The User type folder lists only F2, the one filter of that type.
            Assert.Equal(new[] { "F2" }, Names(@"L:\Computer\P1\Filters\User"));
            Assert.Equal("alice", _session.Run(@"(Get-ItemProperty L:\Computer\P1\Filters\User\F2).Value").Single().BaseObject);
            Assert.Empty(Names(@"L:\Computer\P2\Filters"));
        }

        [Fact]
        public void ASaveWritesWhatChangedAndNothingUnconfigured()
        {
            var file = Mount("S", Gpo);
            // Each change is written to the file at once, so the file can be read straight after
            // the script.
            _session.Run(@"Set-ItemProperty S:\Computer\P1\Settings\IdleTimeout -Name State -Value NotConfigured
                Set-ItemProperty S:\Computer\P2\Settings\LogonBanner -Name Value -Value bye
                Set-ItemProperty S:\Computer\P1\Filters\F1 -Name Value -Value 10.1.1.1");

            var policies = XElement.Load(file).Elements("Policy").ToDictionary(p => (string)p.Attribute("Name"));
            // IdleTimeout, now NotConfigured, is left out, and the other settings keep their
            // order.
            Assert.Equal(new[] { "ClipboardRedirection", "LogonBanner", "AudioQuality", "TrustedServers" }, policies["P1"].Elements("Setting").Select(s => (string)s.Attribute("Name")));
            // F1's value is changed in place and stays ahead of F2.
            Assert.Equal(new[] { "10.1.1.1", "alice" }, policies["P1"].Elements("Filter").Select(f => f.Value));
            var banner = Assert.Single(policies["P2"].Elements("Setting"));
            // Giving an unconfigured setting a value makes it Allowed, so P2 now holds exactly
            // this one setting.
            Assert.Equal(("LogonBanner", "Allowed", "bye"), ((string)banner.Attribute("Name"), (string)banner.Attribute("State"), banner.Value));
            // Unfiltered is written as a policy element with no children, because nothing in it is
            // configured.
            Assert.Empty(policies["Unfiltered"].Elements());
        }

        [Fact]
        public void VersionsShowAndHideSettingsAndFilterTypes()
        {
            // The versions controller must show RegistrationPort, which the LocalGpo drive does
            // not list.
            _session.Run(@"New-PSDrive -Name XV -PSProvider ObrotroGroupPolicy -Root \ -Controller versions");
            Assert.Contains("RegistrationPort", Names(@"XV:\Computer\Unfiltered\Settings"));
            Assert.DoesNotContain("RegistrationPort", Names(@"LocalGpo:\Computer\Unfiltered\Settings"));

            // Test-Path gives one boolean per path, in order: DeliveryGroup exists on XV,
            // WorkerGroup does not, and WorkerGroup does exist on LocalGpo.
            var types = _session.Run(@"Test-Path XV:\Computer\Unfiltered\Filters\DeliveryGroup, XV:\Computer\Unfiltered\Filters\WorkerGroup, LocalGpo:\Computer\Unfiltered\Filters\WorkerGroup");
            Assert.Equal(new object[] { true, false, true }, types.Select(o => o.BaseObject));
        }
    }
}

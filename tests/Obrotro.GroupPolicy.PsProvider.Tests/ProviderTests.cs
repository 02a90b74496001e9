/*
 * Covers browsing and editing the LocalGpo drive and the save behaviour of a file GPO drive. It
 * also calls three Utilities helpers directly: Filter, CreateNamedObject and Convert. Names lists
 * child names in the provider's order. Property reads one property of a setting in the computer
 * scope's Unfiltered policy on LocalGpo.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Obrotro.GroupPolicy.DataModel;
using Obrotro.GroupPolicy.DataModel.Filter;
using Xunit;

namespace Obrotro.GroupPolicy.PsProvider.Tests
{
    public class ProviderTests : IClassFixture<PowerShellSession>
    {
        private const string Settings = @"LocalGpo:\Computer\Unfiltered\Settings";
        private readonly PowerShellSession _session;

        public ProviderTests(PowerShellSession session) => _session = session;

        private string[] Names(string path) => _session.Run("Get-ChildItem $args[0] | % PSChildName", path).Select(o => o.ToString()).ToArray();

        private object Property(string setting, string name) => _session.Run("Get-ItemProperty $args[0]", Settings + "\\" + setting).Single().Properties[name].Value;

        [Fact]
        public void BrowsingListsEachLevelWithWildcardsAndMissingPaths()
        {
            // The root lists both scopes, and LocalGpo's computer scope holds only Unfiltered.
            Assert.Equal(new[] { "Computer", "User" }, Names(@"LocalGpo:\"));
            Assert.Equal(new[] { "Unfiltered" }, Names(@"LocalGpo:\Computer"));
            Assert.Equal(new[] { "Settings", "Filters" }, Names(@"LocalGpo:\Computer\Unfiltered"));
            Assert.Equal(new[] { "ClipboardRedirection", "IdleTimeout", "LogonBanner", "AudioQuality", "TrustedServers" }, Names(Settings));
            // "*a*" matches without regard to case: ClipboardRedirection, LogonBanner and
            // AudioQuality match, while IdleTimeout and TrustedServers contain no a.
            Assert.Equal(new[] { "ClipboardRedirection", "LogonBanner", "AudioQuality" }, Names(Settings + @"\*a*"));
            Assert.Empty(Names(@"LocalGpo:\Computer\Unfiltered\Filters"));

            // With both paths in $args, Test-Path returns one boolean per path, in order.
            Assert.Equal(new object[] { true, false }, _session.Run("Test-Path $args", Settings, Settings + @"\Nope").Select(o => o.BaseObject));
            // Listing a missing path reports ItemNotFoundException.
            _session.Invoke("Get-ChildItem $args[0]", @"LocalGpo:\Computer\Nope");
            Assert.IsType<ItemNotFoundException>(Assert.Single(_session.Errors).Exception);
        }

        [Fact]
        public void ItemPropertiesOfEachSettingKindAreSetAndConverted()
        {
            // Each value is converted to its setting's type: '5' becomes the int 5, 42 becomes the
            // string "42", and high becomes AudioQuality.High whatever its case.
            _session.Run(@"Set-ItemProperty ""$($args[0])\ClipboardRedirection"" -Name State -Value Prohibited
                Set-ItemProperty ""$($args[0])\IdleTimeout"" -Name Value -Value '5'
                Set-ItemProperty ""$($args[0])\LogonBanner"" -Name Value -Value 42
                Set-ItemProperty ""$($args[0])\AudioQuality"" -Name Value -Value high
                Set-ItemProperty ""$($args[0])\TrustedServers"" -Name Values -Value @('a', 'b')", Settings);

            Assert.Equal(SettingState.Prohibited, Property("ClipboardRedirection", "State"));
            Assert.Equal(5, Property("IdleTimeout", "Value"));
            Assert.Equal("42", Property("LogonBanner", "Value"));
            Assert.Equal(AudioQuality.High, Property("AudioQuality", "Value"));
            Assert.Equal(new[] { "a", "b" }, (Collection<string>)Property("TrustedServers", "Values"));
            // Giving a list setting values also sets its state to Allowed.
            Assert.Equal(SettingState.Allowed, Property("TrustedServers", "State"));
            Assert.Equal(new[] { "1", "2" }, Names(Settings + @"\TrustedServers\Values"));

            // Maybe is not a valid AudioQuality value, so it is refused with the list of valid
            // values, and High stays in place.
            _session.Invoke("Set-ItemProperty $args[0] -Name Value -Value Maybe", Settings + @"\AudioQuality");
            Assert.Contains("Use one of the following values: Low, Medium, High.", Assert.Single(_session.Errors).Exception.Message);
            Assert.Equal(AudioQuality.High, Property("AudioQuality", "Value"));

            // Name cannot be set, and the error says it is read-only.
            _session.Invoke("Set-ItemProperty $args[0] -Name Name -Value Other", Settings + @"\LogonBanner");
            Assert.Contains("read-only", Assert.Single(_session.Errors).Exception.Message);

            // Setting the state to NotConfigured resets the value to 0.
            _session.Run("Set-ItemProperty $args[0] -Name State -Value NotConfigured", Settings + @"\IdleTimeout");
            Assert.Equal(0, Property("IdleTimeout", "Value"));
        }

        [Fact]
        public void SetItemSetsTheValueOfAPipedItem()
        {
            // Set-Item sets the Value of the piped item; on list entry 2 it replaces b with z.
            _session.Run(@"Set-ItemProperty ""$($args[0])\TrustedServers"" -Name Values -Value @('a', 'b')
                Get-Item ""$($args[0])\IdleTimeout"" | Set-Item -Value 7
                Get-Item ""$($args[0])\TrustedServers\Values\2"" | Set-Item -Value z", Settings);

            Assert.Equal(7, Property("IdleTimeout", "Value"));
            Assert.Equal(new[] { "a", "z" }, (Collection<string>)Property("TrustedServers", "Values"));
        }

        [Fact]
        public void ChangesAreSavedAtOnceUnlessAutoWriteBackIsOff()
        {
            var file = Path.Combine(_session.Root, "awb.xml");
            _session.Run(@"New-PSDrive -Name A -PSProvider ObrotroGroupPolicy -Root \ -FileGpo $args[0] -Computer -Xml", file);
            // 4>&1 merges the verbose stream into the output. The first message must be "Saving
            // GPO" and the last must start with "Saved GPO in ", which shows the change was saved
            // straight away.
            var verbose = _session.Run(@"Set-ItemProperty A:\Computer\Unfiltered\Settings\IdleTimeout -Name Value -Value 1 -Verbose 4>&1").Select(o => o.ToString());
            Assert.Equal("Saving GPO", verbose.First());
            Assert.StartsWith("Saved GPO in ", verbose.Last());
            Assert.Contains(">1<", File.ReadAllText(file));

            // With AutoWriteBack off, the change to 2 stays in memory and SaveNeeded turns true,
            // while the file still holds 1.
            var saveNeeded = _session.Run(@"(Get-PSDrive A).AutoWriteBack = $false
                Set-ItemProperty A:\Computer\Unfiltered\Settings\IdleTimeout -Name Value -Value 2
                (Get-PSDrive A).SaveNeeded");
            Assert.Equal(true, saveNeeded.Single().BaseObject);
            Assert.Contains(">1<", File.ReadAllText(file));

            // Refresh reads the file again and drops the unsaved 2, so the value read is 1. Save
            // then writes 3 and clears SaveNeeded, so the output is 1 followed by false.
            var refreshed = _session.Run(@"(Get-PSDrive A).Refresh()
                (Get-ItemProperty A:\Computer\Unfiltered\Settings\IdleTimeout).Value
                Set-ItemProperty A:\Computer\Unfiltered\Settings\IdleTimeout -Name Value -Value 3
                (Get-PSDrive A).Save()
                (Get-PSDrive A).SaveNeeded
                Remove-PSDrive A");
            Assert.Equal(new object[] { 1, false }, refreshed.Select(o => o.BaseObject));
            Assert.Contains(">3<", File.ReadAllText(file));
        }

        [Fact]
        public void FilterPicksByQueryHiddenNameAndPlaceOfTheMissingName()
        {
            var items = new[] { new KeyValuePair<string, string>("Alpha", "a"), new KeyValuePair<string, string>("Beta", "b") };
            // The path parts go into a queue, and "Hidden" names an entry that is never returned.
            IEnumerable<string> Filter(params string[] path) => Utilities.Filter(new Queue<string>(path), items, "Hidden");

            // An empty part and * both match every item, and the values come back in the order of
            // the items.
            Assert.Equal(new[] { "a", "b" }, Filter(""));
            Assert.Equal(new[] { "a", "b" }, Filter("*"));
            // Matching uses the key, so b* finds Beta and returns its value b.
            Assert.Equal(new[] { "b" }, Filter("b*"));
            // Names match without regard to case.
            Assert.Equal(new[] { "a" }, Filter("ALPHA"));
            // The hidden name gives an empty result rather than a not-found error, even though no
            // item has that name.
            Assert.Empty(Filter("hidden"));
            // A missing name as the last part gives FileNotFoundException; with more parts after
            // it, DirectoryNotFoundException is thrown instead.
            Assert.Throws<FileNotFoundException>(() => Filter("Gamma"));
            Assert.Throws<DirectoryNotFoundException>(() => Filter("Gamma", "x", "y"));
        }

        [Fact]
        public void NamedObjectKeepsItsNameAndValueOverTheObjectsOwn()
        {
            var filter = new PolicyFilter("F1", "ClientIP", "10.0.0.*");

            // The object's Name is the given path name rather than the filter's own name F1, and
            // its Value is the filter itself.
            var named = (PSObject)Utilities.CreateNamedObject(filter, "Path name", true);

            Assert.Equal("Path name", named.Properties["Name"].Value);
            Assert.Same(filter, named.Properties["Value"].Value);
            // The filter's own properties, such as Type, are still exposed on the object.
            Assert.Equal("ClientIP", named.Properties["Type"].Value);
        }

        [Fact]
        public void ConvertUnwrapsKeepsInstancesAndUsesConverters()
        {
            var list = new List<int>();
            // Convert unwraps a PSObject, returns an instance of the target type as it is, and
            // otherwise uses PowerShell conversion. Elements inside a PSObject are converted as
            // well, and null stays null. An invalid enum name raises FormatException with the full
            // list of valid values.
            Assert.Equal(5, Utilities.Convert<int>(PSObject.AsPSObject(5)));
            Assert.Same(list, Utilities.Convert<IEnumerable<int>>(list));
            Assert.Equal("5", Utilities.Convert<string>(5));
            Assert.Equal(12, Utilities.Convert<int>("12"));
            Assert.Equal(new[] { "a", "b" }, Utilities.Convert<Collection<string>>(new object[] { "a", new PSObject("b") }));
            Assert.Null(Utilities.Convert<string>(null));
            var error = Assert.Throws<FormatException>(() => Utilities.Convert<AudioQuality>("Maybe"));
            Assert.Equal("The value 'Maybe' is not a valid value for the enumeration 'Obrotro.GroupPolicy.DataModel.AudioQuality'. Use one of the following values: Low, Medium, High.", error.Message);
        }
    }
}

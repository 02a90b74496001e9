/*
 * Checks that Set-ExamplePolicy writes its settings into a blob and reads that blob back without
 * change. The blob holds a computer XML section and a user XML section behind two 32-bit lengths.
 * Every call goes through SetExamplePolicy, which also checks that no temporary files are left
 * behind. Sections splits a returned blob and checks that its lengths add up. Settings flattens
 * each section to unformatted Setting strings. AssertValues checks the properties of the object
 * the cmdlet returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Xml.Linq;
using Xunit;

namespace Obrotro.GroupPolicy.PsProvider.Tests
{
    /// <summary>
    /// ConvenienceCmdletBase through Set-ExamplePolicy, imported after the provider module was
    /// removed, so that the base class's Add-PSSnapin has to bring the provider back.
    /// </summary>
    public class ConvenienceCmdletTests : IClassFixture<PowerShellSession>
    {
        private readonly PowerShellSession _session;

        public ConvenienceCmdletTests(PowerShellSession session)
        {
            _session = session;
            // The constructor runs before every test, because xUnit builds a new instance per
            // test. Removing the provider module first (ignoring the error when it is not loaded)
            // means the provider is present afterwards only if the cmdlet's base class brings it
            // back. The first test checks that with Get-Module.
            _session.Run("Remove-Module Obrotro.GroupPolicy.PsProvider -ErrorAction Ignore; Import-Module $args[0]",
                PowerShellSession.Output("ConvenienceExample.dll"));
        }

        private PSObject SetExamplePolicy(byte[] blob)
        {
            // Single() makes the cmdlet produce exactly one output object; zero or several fail
            // the test here.
            var result = _session.Run("Set-ExamplePolicy -Blob $args[0]", blob).Single();
            var temp = Path.Combine(_session.Root, "TMPDIR");
            // Any file ending in .tmp or .cab anywhere under TMPDIR fails the call. The suffixes
            // are compared ordinally, so only lower-case extensions count.
            Assert.DoesNotContain(Directory.EnumerateFiles(temp, "*", SearchOption.AllDirectories),
                f => f.EndsWith(".tmp", StringComparison.Ordinal) || f.EndsWith(".cab", StringComparison.Ordinal));
            return result;
        }

        private static byte[] Blob(PSObject result) => (byte[])result.Properties["Blob"].Value;

        private static (XElement computer, XElement user) Sections(byte[] blob)
        {
            // Layout: bytes 0-3 hold the computer section length and bytes 4-7 the user section
            // length, in BitConverter's machine byte order. The two XML sections follow. For
            // example, lengths 300 and 60 put the user XML at offset 308 in a 368-byte blob.
            int computer = BitConverter.ToInt32(blob, 0), user = BitConverter.ToInt32(blob, 4);
            // The two lengths must cover the whole blob, so trailing or missing bytes fail here
            // before any XML is parsed.
            Assert.Equal(8 + computer + user, blob.Length);
            return (Parse(blob, 8, computer), Parse(blob, 8 + computer, user));
        }

        /// <summary>
        /// A zero length gives null instead of a parse error, so an absent section reads as null;
        /// EmptyUserSectionStaysEmpty relies on that.
        /// </summary>
        private static XElement Parse(byte[] blob, int offset, int count) =>
            count == 0 ? null : XDocument.Load(new MemoryStream(blob, offset, count)).Root;

        /// <summary>
        /// DisableFormatting makes each Setting a single line, so the comparisons below match the
        /// exact text, including attribute order and self-closing tags.
        /// </summary>
        private static string[] Settings(XElement scope) =>
            scope.Descendants("Setting").Select(s => s.ToString(SaveOptions.DisableFormatting)).ToArray();

        private static void AssertValues(PSObject result, bool withUser)
        {
            Assert.Equal(true, result.Properties["ClipboardRedirection"].Value);
            Assert.Equal(30, result.Properties["IdleTimeout"].Value);
            Assert.Equal("Authorized use only", result.Properties["LogonBanner"].Value);
            Assert.Equal("Medium", result.Properties["AudioQuality"].Value);
            Assert.Equal(new[] { "server1", "server2" }, (string[])result.Properties["TrustedServers"].Value);
            // UserClipboardRedirection is false when the blob has a user section (which sets
            // ClipboardRedirection to Prohibited) and null when there is none. UserIdleTimeout is
            // null in both cases, because the user section never sets it.
            Assert.Equal(withUser ? (object)false : null, result.Properties["UserClipboardRedirection"].Value);
            Assert.Null(result.Properties["UserIdleTimeout"].Value);
        }

        [Fact]
        public void StoredSettingsRoundTripThroughTheBlob()
        {
            // A null blob means nothing is stored yet; the asserts below show the values the
            // cmdlet returns and writes in that case.
            var first = SetExamplePolicy(null);

            // The provider module must be loaded again, although the constructor removed it.
            Assert.NotNull(_session.Run("Get-Module Obrotro.GroupPolicy.PsProvider").SingleOrDefault());
            AssertValues(first, true);
            var (computer, user) = Sections(Blob(first));
            // The settings must come out in this fixed order. A setting with no value, such as
            // ClipboardRedirection, is written as a self-closing element.
            Assert.Equal(new[]
            {
                "<Setting Name=\"ClipboardRedirection\" State=\"Allowed\" />",
                "<Setting Name=\"IdleTimeout\" State=\"Allowed\">30</Setting>",
                "<Setting Name=\"LogonBanner\" State=\"Allowed\">Authorized use only</Setting>",
                "<Setting Name=\"AudioQuality\" State=\"Allowed\">Medium</Setting>",
                "<Setting Name=\"TrustedServers\" State=\"Allowed\"><Value>server1</Value><Value>server2</Value></Setting>",
            }, Settings(computer));
            Assert.Equal(new[] { "<Setting Name=\"ClipboardRedirection\" State=\"Prohibited\" />" }, Settings(user));

            // Feeding the first blob back must give the same values and a byte-identical blob, so
            // a read followed by a write loses and reorders nothing.
            var second = SetExamplePolicy(Blob(first));

            AssertValues(second, true);
            Assert.Equal(Blob(first), Blob(second));
        }

        [Fact]
        public void EmptyUserSectionStaysEmpty()
        {
            var full = Blob(SetExamplePolicy(null));
            // Keeps the 8-byte header plus the computer bytes only, for example 8 + 300 = 308
            // bytes, and then writes 0 into the user length at bytes 4-7. The header then reads
            // (300, 0), which Sections accepts because 8 + 300 + 0 = 308.
            var computerOnly = full.Take(8 + BitConverter.ToInt32(full, 0)).ToArray();
            BitConverter.GetBytes(0).CopyTo(computerOnly, 4);

            var result = SetExamplePolicy(computerOnly);

            AssertValues(result, false);
            // The cmdlet must not create a user section that the input did not have.
            Assert.Null(Sections(Blob(result)).user);
        }
    }
}

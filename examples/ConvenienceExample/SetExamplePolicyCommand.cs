using System.Management.Automation;
using Obrotro.GroupPolicy.PsProvider;

namespace ConvenienceExample
{
    /// <summary>
    /// Example of ConvenienceCmdletBase. Without -Blob it stores one setting of each kind in a new
    /// policy blob; with -Blob it only reads the settings back from that blob. Either way it writes
    /// the values read and the blob.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "ExamplePolicy")]
    [OutputType(typeof(PSObject))]
    public class SetExamplePolicyCommand : ConvenienceCmdletBase
    {
        public SetExamplePolicyCommand() : base("Example")
        {
        }

        [Parameter(Position = 0)]
        public byte[] Blob { get; set; }

        protected override void ProcessRecord()
        {
            // The blob must be in the temp files before the drives read them.
            if (Blob != null)
            {
                WriteBlob(Blob);
            }
            MountDrive();

            if (Blob == null)
            {
                StoreBooleanProperty(Computer("ClipboardRedirection"), true);
                StoreIntegerProperty(Computer("IdleTimeout"), 30);
                StoreStringProperty(Computer("LogonBanner"), "Authorized use only");
                StoreEnumerationProperty(Computer("AudioQuality"), "Medium");
                StoreMultistringProperty(Computer("TrustedServers"), new[] { "server1", "server2" });
                StoreBooleanProperty(User("ClipboardRedirection"), false);
                StoreIntegerProperty(User("IdleTimeout"), 15);
                SetUnconfigured(User("IdleTimeout"));
            }

            var result = new PSObject();
            Add(result, "ClipboardRedirection", RetrieveBooleanProperty(Computer("ClipboardRedirection"), false));
            Add(result, "IdleTimeout", RetrieveIntegerProperty(Computer("IdleTimeout"), true));
            Add(result, "LogonBanner", RetrieveStringProperty(Computer("LogonBanner"), true));
            Add(result, "AudioQuality", RetrieveEnumerationProperty(Computer("AudioQuality"), true));
            Add(result, "TrustedServers", RetrieveMultistringProperty("TrustedServers", Computer("TrustedServers"), true));
            Add(result, "UserClipboardRedirection", RetrieveBooleanProperty(User("ClipboardRedirection"), true));
            // Unconfigured, so null.
            Add(result, "UserIdleTimeout", RetrieveIntegerProperty(User("IdleTimeout"), true));
            Add(result, "Blob", ReadBlob());
            WriteObject(result);
        }

        private string Computer(string setting) => $@"{DriveName}_Computer:\Computer\Unfiltered\Settings\{setting}";

        private string User(string setting) => $@"{DriveName}_User:\User\Unfiltered\Settings\{setting}";

        private static void Add(PSObject result, string name, object value) => result.Properties.Add(new PSNoteProperty(name, value));
    }
}

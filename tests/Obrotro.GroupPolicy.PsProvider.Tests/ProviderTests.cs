using Xunit;

namespace Obrotro.GroupPolicy.PsProvider.Tests
{
    public class ProviderTests : IClassFixture<PowerShellSession>
    {
        private readonly PowerShellSession _session;

        public ProviderTests(PowerShellSession session) => _session = session;

        [Fact]
        public void ProviderIsRegistered()
        {
            var provider = Assert.Single(_session.Run("Get-PSProvider ObrotroGroupPolicy"));
            Assert.Equal("ObrotroGroupPolicy", provider.Properties["Name"].Value);
        }
    }
}

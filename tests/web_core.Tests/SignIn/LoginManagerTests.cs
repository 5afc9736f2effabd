using System.Net;
using Allabex.Core.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace web_core.Tests.SignIn
{
    /// <summary>
    /// LoginManager.AllowIP: the addresses the configurator is reached from. These tests set
    /// SystemSettings:Settings:AdminCPAllowedIP in the process-wide settings, so they run apart
    /// from the others (SignInCollection).
    /// </summary>
    [Collection(SignInCollection.NAME)]
    public class LoginManagerTests
    {
        private const string ALLOWED_IP_SETTING = "AdminCPAllowedIP";

        private static bool AllowIP(string remoteAddress, bool mapToIPv4, string allowedIP)
        {
            var settings = CustomSettings.Config ?? CustomSettings<SystemSettings, PlatformConfigSection>.Create(
                new PlatformConfigSection { ConfigurationRoot = new ConfigurationBuilder().Build() });
            var previous = settings.Settings[ALLOWED_IP_SETTING];
            settings.Settings[ALLOWED_IP_SETTING] = allowedIP;
            try
            {
                var context = new DefaultHttpContext();
                context.Connection.RemoteIpAddress = IPAddress.Parse(remoteAddress);
                return LoginManager.AllowIP(context, mapToIPv4, null);
            }
            finally
            {
                settings.Settings[ALLOWED_IP_SETTING] = previous;
            }
        }

        [Theory]
        [InlineData("10.1.200.3", true)]
        [InlineData("192.168.5.7", true)]
        [InlineData("192.168.5.8", false)]
        [InlineData("127.0.0.1", true)]
        public void OnlyListedAddressesAndTheMachineItselfAreAllowed(string remoteAddress, bool allowed)
        {
            Assert.Equal(allowed, AllowIP(remoteAddress, true, "10.1.0.0/16; 192.168.5.7"));
        }

        [Fact]
        public void AnEmptyListAllowsEveryAddress()
        {
            Assert.True(AllowIP("203.0.113.9", true, ""));
        }

        [Fact]
        public void DualStackAddressesAreGivenAsIPv4OnlyWhenAsked()
        {
            var context = new DefaultHttpContext();
            context.Connection.RemoteIpAddress = IPAddress.Parse("::ffff:10.1.2.3");

            Assert.Equal("10.1.2.3", LoginManager.GetRemoteIP(context, true));
            Assert.Equal("::ffff:10.1.2.3", LoginManager.GetRemoteIP(context, false));
        }
    }
}

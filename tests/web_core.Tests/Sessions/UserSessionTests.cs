/*
 * Tests UserSession against an in-memory NoSqlUserSessionStorage. A helper opens and saves a
 * session the way sign-in does, and the tests look it up again with GetCurrentUserAsync by client
 * id. They cover which lookups give null, and show that a looked-up session is a separate object
 * whose changes reach the storage only on Save. They also cover which fields are not kept, and
 * checks that need no storage at all.
 */
using System;
using System.Threading.Tasks;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.Exceptions;
using CacheManager.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace web_core.Tests.Sessions
{
    public class UserSessionTests
    {
        /// <summary>
        /// Each test gets a fresh cache, so sessions never leak between tests.
        /// </summary>
        private static IUserSessionStorage CreateStorage()
        {
            return new NoSqlUserSessionStorage(new InMemoryAsyncCacheManager<UserSession>(), NullLogger<NoSqlUserSessionStorage>.Instance);
        }

        /// <summary>
        /// A session opened and saved the way sign-in does it.
        /// </summary>
        private static async Task<UserSession> OpenSessionAsync(IUserSessionStorage storage, string clientId, bool authorized,
            AuthorizationType connectionAuthorization = AuthorizationType.ActiveDirectory)
        {
            var session = new UserSession(storage);
            // The fixed user, password and database are what the tests later read back. The
            // application sign-in type is OpenIdConnect, while the connection's type comes from
            // the caller.
            await session.InitConnectionSetting(null, clientId, "user", "secret", DataSourceTypes.PostgreSQL, "127.0.0.1", "budget",
                "http://host/app", AuthorizationType.OpenIdConnect, connectionAuthorization, null, null, false, null);
            session.Authorized = authorized;
            // Authorized is set before Save, so the stored copy carries it.
            await session.Save();
            return session;
        }

        [Fact]
        public async Task FindsTheStoredSessionByClientId()
        {
            var storage = CreateStorage();
            await OpenSessionAsync(storage, "client1", true);

            var user = await UserSession.GetCurrentUserAsync("client1", storage);

            Assert.NotNull(user);
            Assert.Equal("user", user.Name);
            Assert.Equal("client1", user.ClientId);
            Assert.True(user.IsAuthorized);
        }

        [Fact]
        public async Task UnknownClientGivesNull()
        {
            var storage = CreateStorage();
            await OpenSessionAsync(storage, "client1", true);

            // A different client id, a null client id and a null storage each give null rather
            // than throwing.
            Assert.Null(await UserSession.GetCurrentUserAsync("client2", storage, true, NullLogger.Instance));
            Assert.Null(await UserSession.GetCurrentUserAsync(null, storage));
            Assert.Null(await UserSession.GetCurrentUserAsync("client1", null));
        }

        [Fact]
        public async Task UnauthorizedSessionIsFoundOnlyWhenNotRequiredAuthorized()
        {
            var storage = CreateStorage();
            await OpenSessionAsync(storage, "client1", false);

            // Passing true as the third argument hides the unauthorized session, and passing false
            // returns it.
            Assert.Null(await UserSession.GetCurrentUserAsync("client1", storage, true, null));
            Assert.NotNull(await UserSession.GetCurrentUserAsync("client1", storage, false, null));
        }

        [Fact]
        public async Task ChangesReachTheStorageOnlyThroughSave()
        {
            var storage = CreateStorage();
            await OpenSessionAsync(storage, "c", true);

            var first = await UserSession.GetCurrentUserAsync("c", storage);
            first.DataSource = new DataSource(new ConnectionSettings { DataBase = "other" });
            first.WBVersion = "1";
            var second = await UserSession.GetCurrentUserAsync("c", storage);
            // The second lookup does not see the first object's unsaved database and WBVersion,
            // but after first.Save() the third lookup does.
            Assert.Equal("budget", second.DataBase);
            Assert.Null(second.WBVersion);

            await first.Save();
            var third = await UserSession.GetCurrentUserAsync("c", storage);
            Assert.Equal("other", third.DataBase);
            Assert.Equal("1", third.WBVersion);
        }

        [Fact]
        public async Task LicensingModeHoldsForOneLookupOnly()
        {
            var storage = CreateStorage();
            await OpenSessionAsync(storage, "c", true);

            var user = await UserSession.GetCurrentUserAsync("c", storage);
            user.CurrentLicensingMode = LicensingMode.Any;
            await user.Save();

            // CurrentLicensingMode is set and saved, yet a later lookup has it null, so it is not
            // kept in the storage.
            Assert.Null((await UserSession.GetCurrentUserAsync("c", storage)).CurrentLicensingMode);
        }

        [Fact]
        public async Task ConnectionCarriesThePasswordOnlyForUserPasswordConnections()
        {
            var storage = CreateStorage();
            var session = await OpenSessionAsync(storage, "c", true, AuthorizationType.ActiveDirectory);

            Assert.Equal("secret", session.Password);
            // With an ActiveDirectory connection, the session keeps the password but its
            // connection settings do not.
            Assert.Null(session.ConnectionSettings.Password);
        }

        [Fact]
        public async Task RefusesMissingLoginData()
        {
            var session = new UserSession();

            // An empty user name with a null password makes InitConnectionSetting throw
            // SoftException; this session has no storage.
            await Assert.ThrowsAsync<SoftException>(() => session.InitConnectionSetting(null, "c", "", null, DataSourceTypes.PostgreSQL,
                "srv", "db", null, AuthorizationType.OpenIdConnect, AuthorizationType.ActiveDirectory, null, null, false, null));
        }

        [Fact]
        public void CheckIsSysAdminRefusesOtherUsers()
        {
            var session = new UserSession { DataSource = new DataSource(new ConnectionSettings()) };
            // Fresh connection settings leave UserIsSysAdmin unset, so the check throws. Once it
            // is set, the check passes and IsSysAdmin reads true.
            Assert.Throws<SoftException>(() => session.CheckIsSysAdmin());

            session.ConnectionSettings.UserIsSysAdmin = true;
            session.CheckIsSysAdmin();
            Assert.True(session.IsSysAdmin);
        }

        [Fact]
        public async Task AccessTokenNeedsUpdateWithinFiveMinutesOfExpiry()
        {
            var session = new UserSession();
            // With no expiry set, no update is needed. An expiry 30 minutes ahead still needs none
            // and 4 minutes ahead does, so the boundary lies between them.
            Assert.False(session.NeedUpdateAccessToken());

            await session.SetAccessTokenValidTo(DateTime.UtcNow.AddMinutes(30), false);
            Assert.False(session.NeedUpdateAccessToken());

            await session.SetAccessTokenValidTo(DateTime.UtcNow.AddMinutes(4), false);
            Assert.True(session.NeedUpdateAccessToken());
        }
    }
}

/*
 * Drives the configurator panel end to end through the host of one shared AdminFactory, whose live
 * settings object each test changes in place. Every test first signs in with the login and
 * password the constructor writes into those settings, then sends the returned key with each panel
 * call, while the client id travels in a header. The constructor also snapshots the
 * warning-message file setting and the admin settings file. Dispose puts both back, deleting the
 * file when none existed, so saves made through the panel do not carry over into other tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UploadTools;
using Xunit;
using web_core.Tests.Data;

namespace web_core.Tests.Admin
{
    /// <summary>
    /// The configurator control panel (/CPanel/*): sign-in with the settings' login, configuration,
    /// login notices, login news and the error lookup.
    /// </summary>
    public class CPanelTests : IClassFixture<AdminFactory>, IDisposable
    {
        private const string LOGIN = "cpadmin";
        private const string PASSWORD = "cp-secret";

        private readonly AdminFactory m_factory;
        private readonly string m_adminSettings;
        private readonly string m_warningMessageFile;

        public CPanelTests(AdminFactory factory)
        {
            m_factory = factory;
            var settings = m_factory.Settings;
            // These values go into the running host's settings object, so the panel checks against
            // them without a restart. Clearing the allowed addresses means every test starts with
            // no address limit, even after the test that sets one.
            settings.Settings["AdminCPLogin"] = LOGIN;
            settings.Settings["AdminCPPassword"] = PASSWORD;
            settings.Settings["AdminCPAllowedIP"] = null;
            m_warningMessageFile = settings.WarningMessageFile;
            // Read after Settings has started the host. Null records that no admin settings file
            // existed, which Dispose turns into a delete.
            m_adminSettings = File.Exists(AppConfigProcessor.AdminSettingsPath) ? File.ReadAllText(AppConfigProcessor.AdminSettingsPath) : null;
        }

        public void Dispose()
        {
            m_factory.Settings.WarningMessageFile = m_warningMessageFile;
            if (m_adminSettings == null)
            {
                File.Delete(AppConfigProcessor.AdminSettingsPath);
            }
            else
            {
                File.WriteAllText(AppConfigProcessor.AdminSettingsPath, m_adminSettings);
            }
        }

        private async Task<string> SignInAsync(string clientId)
        {
            var response = await m_factory.PostFormAsync(clientId, "/CPanel/FormAdminCPLogin", ("login", LOGIN), ("password", PASSWORD));
            // A successful sign-in returns its key as a string in "success", and the first test
            // checks that it parses as a Guid. A refused sign-in answers 204 with no body, so this
            // helper is only for the correct password.
            return (string)(await AdminFactory.ReadJsonAsync(response))["success"];
        }

        [Fact]
        public async Task AdminSignsInAndReadsTheConfigurationAndAWrongPasswordIsRefused()
        {
            var clientId = Guid.NewGuid().ToString("N");

            var key = await SignInAsync(clientId);
            var config = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(clientId, "/CPanel/GetAppConfig", ("key", key)));
            // The wrong password is sent for the same client after a good sign-in. The refusal is
            // a bare 204, not a JSON error.
            var refused = await m_factory.PostFormAsync(clientId, "/CPanel/FormAdminCPLogin", ("login", LOGIN), ("password", "wrong"));

            Assert.True(Guid.TryParse(key, out _));
            Assert.True((bool)config["success"]);
            // The panel lists the configuration as sections with Path and Value; the session
            // storage the tests run with reads "nosql".
            Assert.Contains(config["data"], section => (string)section["Path"] == "SystemSettings:SessionStorage" && (string)section["Value"] == "nosql");
            Assert.Equal(HttpStatusCode.NoContent, refused.StatusCode);
        }

        [Fact]
        public async Task AWrongKeyDropsTheSignInAndAnAddressOutsideTheListIsRefused()
        {
            var clientId = Guid.NewGuid().ToString("N");
            var key = await SignInAsync(clientId);

            // A random Guid is refused as a key, and the next call with the real key fails too:
            // one wrong key ends this client's panel sign-in.
            var wrongKey = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(clientId, "/CPanel/GetAppConfig", ("key", Guid.NewGuid().ToString())));
            var afterWrongKey = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(clientId, "/CPanel/GetAppConfig", ("key", key)));
            // This is changed on the shared settings and not reset here; the next test's
            // constructor clears it.
            m_factory.Settings.Settings["AdminCPAllowedIP"] = "10.20.0.0/16";
            var inside = await m_factory.PostFormAsync(Guid.NewGuid().ToString("N"), "/CPanel/FormAdminCPLogin", ("login", LOGIN), ("password", PASSWORD));
            m_factory.RemoteAddress = IPAddress.Parse("192.0.2.10");
            HttpResponseMessage outside;
            try
            {
                outside = await m_factory.PostFormAsync(Guid.NewGuid().ToString("N"), "/CPanel/FormAdminCPLogin", ("login", LOGIN), ("password", PASSWORD));
            }
            finally
            {
                // The address is reset even if the call throws, because RemoteAddress belongs to
                // the factory that every test in the class shares.
                m_factory.RemoteAddress = IPAddress.Loopback;
            }

            Assert.False((bool)wrongKey["success"]);
            Assert.False((bool)afterWrongKey["success"]);
            Assert.Equal(HttpStatusCode.OK, inside.StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, outside.StatusCode);
        }

        [Fact]
        public async Task NoticesAreSavedAndReadBackAndTheLoginScreenShowsOnlyCurrentOnes()
        {
            var clientId = Guid.NewGuid().ToString("N");
            var key = await SignInAsync(clientId);
            // A fresh file name on each run keeps runs apart. The finally block deletes the file
            // from the content root, which is where the test expects %app% to lead.
            var file = "notices-" + Guid.NewGuid().ToString("N") + ".json";
            try
            {
                var path = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(clientId, "/CPanel/SaveNotificationPath", ("key", key), ("filePath", "%app%/" + file)));
                // The first notice is current for centuries ahead and contains a script tag. The
                // second has long ended, so only the first one is current.
                var saved = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(clientId, "/CPanel/SaveNotifications", ("key", key),
                    ("data[0].html", "<b>Работы</b><script>alert(1)</script>"), ("data[0].dateBegin", "2000-01-01"), ("data[0].dateEnd", "2999-01-01"), ("data[0].type", "info"),
                    ("data[1].html", "Прошло"), ("data[1].dateBegin", "2000-01-01"), ("data[1].dateEnd", "2000-01-02"), ("data[1].type", "info")));
                var notices = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(clientId, "/CPanel/GetNotifications", ("key", key)));
                // An anonymous call, sent with no clientId header, as the login screen makes it.
                var info = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(null, "/System/GetInfo"));

                Assert.Equal(0, (int)path["Result"]);
                Assert.Equal(0, (int)saved["Result"]);
                // The panel returns both notices, the past one included, with the script element
                // already removed from the stored html.
                Assert.Equal(new[] { "<b>Работы</b>", "Прошло" }, notices["data"].Select(n => (string)n["html"]));
                // LoginInfoTxt is itself a JSON string, so it is parsed a second time. It holds
                // only the notice whose period covers today.
                var shown = JArray.Parse((string)info["LoginInfoTxt"]);
                Assert.Equal(new[] { "<b>Работы</b>" }, shown.Select(n => (string)n["html"]));
            }
            finally
            {
                File.Delete(Path.Combine(AdminFactory.ContentRoot, file));
            }
        }

        [Fact]
        public async Task ANotificationsFileOutsideTheApplicationFolderIsRefused()
        {
            var clientId = Guid.NewGuid().ToString("N");
            var key = await SignInAsync(clientId);

            // In this class a Result of -1 means refused and 0 means success. The first path
            // climbs out of the application folder with "..". The second names a folder beside it
            // whose path begins with the same characters. Both are expected to come back -1.
            var result = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(clientId, "/CPanel/SaveNotificationPath", ("key", key), ("filePath", "%app%/../../outside.json")));
            var sibling = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(clientId, "/CPanel/SaveNotificationPath", ("key", key), ("filePath", "%app%-copy/notices.json")));

            Assert.Equal(-1, (int)result["Result"]);
            Assert.Equal(-1, (int)sibling["Result"]);
        }

        [Fact]
        public async Task NewsAreSavedListedShownAtLoginAndDeleted()
        {
            var clientId = Guid.NewGuid().ToString("N");
            var key = await SignInAsync(clientId);
            var database = Data.TestDatabase.CreateConnectionSettings();
            // A unique theme lets the test find its own item among any news the database already
            // holds.
            var theme = "Новость " + Guid.NewGuid().ToString("N");

            // News live in the test database, so the panel is first given that database's login
            // and password.
            var account = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(clientId, "/CPanel/SaveDBNewsAccount", ("key", key), ("login", database.UserName), ("password", database.Password)));
            var created = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(clientId, "/CPanel/CreateNews", ("key", key), ("theme", theme), ("body", "Вышла новая версия")));
            var news = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(clientId, "/CPanel/GetNews", ("key", key)));
            // The login-screen list is fetched with no client id and spells its fields with
            // capitals (Theme), unlike the panel's own list (theme, body, id).
            var atLogin = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(null, "/CPanel/GetLoginNews"));
            var item = news["data"].Single(n => (string)n["theme"] == theme);
            // The item is deleted by the id the panel's list reported.
            var deleted = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(clientId, "/CPanel/DeleteNews", ("key", key), ("id", (string)item["id"])));
            var afterDelete = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(clientId, "/CPanel/GetNews", ("key", key)));

            Assert.Equal(0, (int)account["Result"]);
            Assert.Equal(0, (int)created["Result"]);
            Assert.Equal("Вышла новая версия", (string)item["body"]);
            Assert.Single(atLogin, n => (string)n["Theme"] == theme);
            Assert.Equal(0, (int)deleted["Result"]);
            Assert.DoesNotContain(afterDelete["data"], n => (string)n["theme"] == theme);
        }

        [Fact]
        public async Task AnErrorIsFoundInTheLogByItsId()
        {
            var clientId = Guid.NewGuid().ToString("N");
            // Logging out with a key that was never issued, before any sign-in, makes the server
            // answer with an error object. The test then looks up that error's Id.
            var error = await AdminFactory.ReadJsonAsync(await m_factory.LoadAsync(clientId, "CPanel/FormAdminCPLogout", new { key = "not-a-key" }));
            var key = await SignInAsync(clientId);

            // The date names the day of the log to search, as the host keeps one log per day.
            var found = await AdminFactory.ReadJsonAsync(await m_factory.PostFormAsync(clientId, "/CPanel/GetErrorInfo", ("key", key), ("id", (string)error["Id"]),
                ("date", DateTime.Today.ToString("yyyy-MM-dd"))));

            Assert.Equal(0, (int)found["Result"]);
            Assert.Contains("Error Id: " + (string)error["Id"], (string)found["Message"]);
            // The logged entry carries both the Id line and the text of the configurator access
            // error.
            Assert.Contains("Ошибка доступа к конфигуратору", (string)found["Message"]);
        }
    }
}

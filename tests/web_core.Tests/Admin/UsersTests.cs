/*
 * Runs the admin user screens against the live test database through the shared AdminFactory. Each
 * test instance picks a random name prefix, creates a group with it before the test, and
 * afterwards deletes every users_groups row whose name starts with it. That cleanup removes the
 * group and all users a test made. Tests create users through SaveBatchAsync, then check them
 * through the tree endpoint, the user document endpoint or direct SQL. The last two tests call the
 * tree builders in memory, without the host.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Allabex.Core.DomainObjects.Nodes;
using Allabex.Core.Tree;
using Newtonsoft.Json.Linq;
using Xunit;

namespace web_core.Tests.Admin
{
    /// <summary>
    /// Batch creation of users (/UsersBatch), the users-and-groups tree (/UsersGroups) and the user
    /// document (/UsersTree), over dbo.users_groups.
    /// </summary>
    public class UsersTests : IClassFixture<AdminFactory>, IAsyncLifetime
    {
        private readonly AdminFactory m_factory;
        /// <summary>
        /// A "t" plus the first 8 hex digits of a new GUID, e.g. "t1a2b3c4d". Every name a test
        /// creates starts with it, so DisposeAsync's pattern "t1a2b3c4d%" finds them all and
        /// separate instances never touch each other's rows.
        /// </summary>
        private readonly string m_prefix = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Link of the group made in InitializeAsync. xUnit builds a new instance per test, so each
        /// test has its own group.
        /// </summary>
        private int m_group;

        public UsersTests(AdminFactory factory)
        {
            m_factory = factory;
        }

        public async Task InitializeAsync()
        {
            // RETURNING link makes the insert yield the new key as a scalar; Convert.ToInt32
            // accepts whatever numeric type the driver returns.
            m_group = Convert.ToInt32(await AdminFactory.SqlAsync("INSERT INTO dbo.users_groups (name, user_type) VALUES ($1, 1) RETURNING link", m_prefix + "_group"));
        }

        public Task DisposeAsync()
        {
            // The LIKE on the prefix also deletes users from a test that failed part way through.
            return AdminFactory.SqlAsync("DELETE FROM dbo.users_groups WHERE name LIKE $1", m_prefix + "%");
        }

        /// <summary>
        /// The groups field maps the group link, as a string, to its name, or is null when
        /// withGroup is false. bcorr carries 7, which the document test reads back. The password
        /// options ask for 10 characters with digits and capitals, which the first test checks. The
        /// parsed body is an array of created accounts with Login, Password and Link.
        /// </summary>
        private async Task<JToken> SaveBatchAsync(string clientId, string mask, int count, bool withGroup = true)
        {
            var saveData = new JObject
            {
                ["maskName"] = mask,
                ["countUsers"] = count,
                ["groups"] = withGroup ? new JObject { [m_group.ToString()] = m_prefix + "_group" } : null,
                ["bcorr"] = new JArray(7),
                ["passwordLength"] = 10,
                ["passwordNumber"] = true,
                ["passwordUpper"] = true
            };
            return await AdminFactory.ReadJsonAsync(await m_factory.LoadAsync(clientId, "UsersBatch/Save", new { saveData }));
        }

        private async Task<JToken> TreeAsync(string clientId, string mode)
        {
            var response = await m_factory.LoadAsync(clientId, "UsersGroups/GetUsersTree", new { mode, objCode = "" });
            // Only "header" is returned, the list of top-level nodes each test searches.
            return (await AdminFactory.ReadJsonAsync(response))["header"];
        }

        [Fact]
        public async Task UsersCreatedInABatchAppearInTheirGroupInTheTree()
        {
            var clientId = await m_factory.OpenSessionAsync();

            // With count 2 the {counter} placeholder becomes 1 and then 2, giving "<prefix>_user1"
            // and "<prefix>_user2".
            var created = await SaveBatchAsync(clientId, m_prefix + "_user{counter}", 2);
            var tree = await TreeAsync(clientId, "AdvancedNodes");

            Assert.Equal(new[] { m_prefix + "_user1", m_prefix + "_user2" }, created.Select(a => (string)a["Login"]));
            // The three lookaheads require a digit, a capital and a lower-case letter, and .{10}
            // fixes the length at the requested 10.
            Assert.All(created, a => Assert.Matches("^(?=.*[0-9])(?=.*[A-Z])(?=.*[a-z]).{10}$", (string)a["Password"]));
            var group = tree.Single(node => (string)node["text"] == m_prefix + "_group");
            Assert.Equal(new[] { m_prefix + "_user1", m_prefix + "_user2" }, group["children"].Select(node => (string)node["text"]));
            Assert.Equal(2, (int)group["INode"]["UsersCount"]);
        }

        /// <summary>
        /// Each row pairs a mask with part of the expected refusal text: a character after the
        /// counter, no {counter} at all, and an '=' that is not at the start once the prefix is put
        /// in front.
        /// </summary>
        [Theory]
        [InlineData("user{counter}.x", "Недопустимый символ")]
        [InlineData("user", "счётчик {counter}")]
        [InlineData("'a'=counter", "Символ '='")]
        public async Task ABadMaskIsRefused(string mask, string message)
        {
            var clientId = await m_factory.OpenSessionAsync();

            // A bare payload with only mask and count is enough, because the mask is rejected
            // before anything else is used.
            var response = await m_factory.LoadAsync(clientId, "UsersBatch/Save", new { saveData = new { maskName = m_prefix + mask, countUsers = 2 } });

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains(message, (string)(await AdminFactory.ReadJsonAsync(response))["Message"]);
        }

        [Fact]
        public async Task AFormulaMaskNamesTheUsers()
        {
            var clientId = await m_factory.OpenSessionAsync();

            // A mask starting with '=' is evaluated as a formula. For counter 1, '00' + 1 gives
            // "001" and substr(…, 2, 2) gives "01", so the logins are "<prefix>_01" and
            // "<prefix>_02".
            var created = await SaveBatchAsync(clientId, "='" + m_prefix + "_' + substr('00' + {counter}, 2, 2)", 2, false);

            Assert.Equal(new[] { m_prefix + "_01", m_prefix + "_02" }, created.Select(a => (string)a["Login"]));
        }

        [Fact]
        public async Task ATakenNameCreatesNobody()
        {
            var clientId = await m_factory.OpenSessionAsync();
            await SaveBatchAsync(clientId, m_prefix + "_dup{counter}", 1, false);

            // This batch would make dup1 and dup2, and dup1 already exists.
            var response = await m_factory.LoadAsync(clientId, "UsersBatch/Save", new { saveData = new { maskName = m_prefix + "_dup{counter}", countUsers = 2 } });

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.EndsWith("уже существует: " + m_prefix + "_dup1", (string)(await AdminFactory.ReadJsonAsync(response))["Message"]);
            // dup2 is missing, so the clash stopped the whole batch. count(*) comes back as a
            // 64-bit value, hence 0L.
            Assert.Equal(0L, await AdminFactory.SqlAsync("SELECT count(*) FROM dbo.users_groups WHERE name = $1", m_prefix + "_dup2"));
        }

        [Fact]
        public async Task AnOrdinaryUserSeesOnlyGroupsAndNothingWhenInNone()
        {
            var admin = await m_factory.OpenSessionAsync();
            await SaveBatchAsync(admin, m_prefix + "_user{counter}", 1);
            // A second session without admin rights, which is not a member of the new group.
            var user = await m_factory.OpenSessionAsync(isAdmin: false);

            var all = await TreeAsync(user, "AdvancedNodes");
            var own = await TreeAsync(user, "SimpleNodes");

            var group = all.Single(node => (string)node["text"] == m_prefix + "_group");
            // children may be absent or empty; ?. with ?? false treats both as "no children".
            Assert.False(group["children"]?.HasValues ?? false);
            Assert.DoesNotContain(all, node => (string)node["INode"]["Type"] == "USER");
            Assert.Empty(own);
        }

        [Fact]
        public async Task TheUserDocumentLoadsWithItsGroups()
        {
            var clientId = await m_factory.OpenSessionAsync();
            var created = await SaveBatchAsync(clientId, m_prefix + "_doc{counter}", 1);
            // Link is read as a string because the identifier below carries it that way.
            var link = (string)created[0]["Link"];

            var response = await m_factory.LoadAsync(clientId, "UsersTree/LoadOutcome", new { identifier = new { ObjectCode = "USERS", Link = link }, pattern = "" });
            var outcome = (await AdminFactory.ReadJsonAsync(response))["outcome"];

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(m_prefix + "_doc1", (string)outcome["Data"]["users_groups"][0]["name"]);
            Assert.Equal(m_group, (int)outcome["Data"]["users_group_member"][0]["group_link"]);
            // The 7 sent in bcorr by SaveBatchAsync comes back in users_bcorr.
            Assert.Equal(7, (int)outcome["Data"]["users_bcorr"][0]["bcorr"]);
        }

        [Fact]
        public void ANodeTheUserMayNotSeeBecomesTheNoAccessLeafInEachTree()
        {
            // A list holding one null node; each of the four builders below must turn it into a
            // leaf with id "-1".
            var nodes = new INode<INavigationItem>[] { null };

            Assert.Equal("-1", TreeNavigation.GetTree(nodes).Single().id);
            Assert.Equal("-1", TreeNavigationCheck.GetTree(nodes, null).Single().id);
            // The TreeList element is serialised to JSON so its id can be read by name.
            Assert.Equal("-1", (string)JToken.FromObject(TreeList.GetTree(nodes).Single())["id"]);
            Assert.Equal("-1", UsersTreeList.GetTree(nodes).Single().id);
        }

        [Fact]
        public void TheCheckedTreeWritesANumericColourAsHex()
        {
            var tree = new NodeTree<INavigationItem>();
            // Read as a signed 32-bit ARGB value, -65536 is 0xFFFF0000. Without alpha that is red
            // ff0000, which the builder writes as "#ff0000".
            tree.AddChild(new NavigationItem { NodeId = "1", Name = "Красный", Color = "-65536" });

            Assert.Equal("#ff0000", TreeNavigationCheck.GetTree(tree.DirectChildren.Nodes, null).Single().nodeTextColor);
        }
    }
}

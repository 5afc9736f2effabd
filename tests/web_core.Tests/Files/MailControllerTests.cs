/*
 * Tests the mail endpoints over the shared FilesHost. Each test first signs in a fresh session
 * through SignInAsync, so its client carries its own clientId header. The main test goes through a
 * whole mail in order: it uploads a file, sends the mail to a receiver group created straight in
 * the database, finds it in the mailbox, opens it, downloads the attachment and the zip of all
 * files, and then deletes it. The second test checks that a mail with no receivers is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Npgsql;
using web_core.Tests.Data;
using Xunit;

namespace web_core.Tests.Files
{
    [Collection(FilesHost.COLLECTION)]
    public class MailControllerTests
    {
        private readonly FilesHost m_factory;

        public MailControllerTests(FilesHost factory)
        {
            m_factory = factory;
        }

        /// <summary>
        /// A receiver group whose only member is the test database's user; its id as a receiver is negative.
        /// </summary>
        private static async Task<int> CreateGroupAsync()
        {
            // The connection string is the test database's, so current_user is that database's
            // user.
            await using var connection = new NpgsqlConnection(TestDatabase.ConnectionString);
            await connection.OpenAsync();
            // A single statement inserts the group and, through the CTE, its one member, and
            // returns the group's id.
            await using var command = new NpgsqlCommand(
                "WITH g AS (INSERT INTO dbo.mail_group (name) VALUES ($1) RETURNING id) " +
                "INSERT INTO dbo.mail_group_member (group_id, uid) SELECT id, dbo.user_id(current_user::text) FROM g RETURNING group_id", connection);
            command.Parameters.Add(new NpgsqlParameter { Value = "group " + Guid.NewGuid().ToString("N") });
            // The group id is negated before it is returned, so a group with id 7 is sent as
            // receiver -7.
            return -(int)await command.ExecuteScalarAsync();
        }

        /// <summary>
        /// GetMails answers with JSON whose Content field holds base64 text. That text decodes to
        /// gzip bytes, which decompress to UTF-8 JSON, and the JSON holds the Incomes and Outcomes
        /// arrays.
        /// </summary>
        private static async Task<JObject> MailBoxAsync(HttpClient client)
        {
            var answer = JObject.Parse(await client.GetStringAsync("/Mail/GetMails?stamp=0&first=true"));
            using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String((string)answer["Content"])), CompressionMode.Decompress);
            return JObject.Parse(await new StreamReader(gzip, Encoding.UTF8).ReadToEndAsync());
        }

        private static FormUrlEncodedContent Form(params (string, string)[] values)
        {
            // Keys such as "sendToUids[0]" and "files[0]" use indexed names, so ASP.NET model
            // binding reads them as list items.
            return new FormUrlEncodedContent(values.Select(v => new KeyValuePair<string, string>(v.Item1, v.Item2)));
        }

        [Fact]
        public async Task MailWithAttachmentGoesToAGroupIsReadAndDeleted()
        {
            var (client, _) = await m_factory.SignInAsync();
            var group = await CreateGroupAsync();
            // A GUID in the content makes these bytes unique to this run, so the byte comparisons
            // later can only match this upload.
            var bytes = Encoding.UTF8.GetBytes("attached " + Guid.NewGuid());
            var upload = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "note.txt" } };
            // The first file's key is the handle that is passed to SendMail as files[0] and later
            // read back through /File/Get.
            var key = (string)JObject.Parse(await (await client.PostAsync("/Mail/SaveFiles", upload)).Content.ReadAsStringAsync())["files"][0]["key"];

            // The body is sent base64-encoded. The only receiver is the group, and its only member
            // is the signed-in user, so the mail lands in that user's own Incomes.
            var sent = await client.PostAsync("/Mail/SendMail", Form(("theme", "Report"), ("body", Convert.ToBase64String(Encoding.UTF8.GetBytes("<p>See the note</p>"))),
                ("state", "0"), ("sendToUids[0]", group.ToString()), ("files[0]", key)));
            var mail = JObject.Parse(await sent.Content.ReadAsStringAsync());
            var id = (int)mail["ID"];

            // Single throws if the mail is missing or listed twice.
            var income = (await MailBoxAsync(client))["Incomes"].Single(m => (int)m["ID"] == id);
            Assert.Equal("Report", (string)income["Theme"]);
            Assert.False((bool)income["IsRead"]);

            // With read=1 the mail comes back marked as read, and the body comes back as the
            // decoded HTML that was sent.
            var selected = JObject.Parse(await client.GetStringAsync($"/Mail/MailSelected?id={id}&read=1&upload=true"));
            Assert.Equal("<p>See the note</p>", (string)selected["Body"]);
            Assert.True((bool)selected["IsRead"]);
            var attachId = (int)selected["Attachments"][0]["ID"];
            Assert.Equal(bytes, await client.GetByteArrayAsync($"/Mail/GetAttach?mailId={id}&attachId={attachId}"));
            // The zip must hold exactly one entry, named as the upload was.
            using (var zip = new ZipArchive(new MemoryStream(await client.GetByteArrayAsync($"/Mail/GetAllFiles?id={id}"))))
            {
                Assert.Equal("note.txt", Assert.Single(zip.Entries).FullName);
            }

            // The upload key still serves the same bytes outside the mail.
            Assert.Equal(bytes, await client.GetByteArrayAsync($"/File/Get?id={key}"));

            // DeleteMail answers with an array of the deleted ids.
            var deleted = JArray.Parse(await (await client.PostAsync("/Mail/DeleteMail", Form(("ids[0]", id.ToString()), ("type", "0")))).Content.ReadAsStringAsync());
            Assert.Contains(id, deleted.Select(d => (int)d));
            // After deletion the id is in neither list of the mailbox.
            var box = await MailBoxAsync(client);
            Assert.DoesNotContain(box["Incomes"], m => (int)m["ID"] == id);
            Assert.DoesNotContain(box["Outcomes"], m => (int)m["ID"] == id);
        }

        [Fact]
        public async Task MailWithoutReceiverIsRefused()
        {
            var (client, _) = await m_factory.SignInAsync();

            // No sendToUids field is sent, although a file is named.
            var response = await client.PostAsync("/Mail/SendMail", Form(("theme", "Nobody"), ("body", Convert.ToBase64String(Encoding.UTF8.GetBytes("text"))), ("files[0]", "none.txt")));

            Assert.False(response.IsSuccessStatusCode);
            Assert.Contains("Не указаны получатели", await response.Content.ReadAsStringAsync());
        }
    }
}

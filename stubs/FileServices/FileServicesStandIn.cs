// Stand-in for two outside servers that web_core sends files to:
// - the file-storage upload service (Allabex.WCF.UploadService.Client.UploadService talks to it):
//   files are sent in parts, kept in a folder and given back with their size and hash;
// - the screenshot service (ScreenshotServiceProvider): POST /api/UpdateScreen with a PNG data URL
//   in the form field "files", answered with {"urls":["/<name>.png"]}.
// It is no real storage: there are no accounts, quotas or signature checks. The upload service's
// paths are under /UploadService. Program.cs runs it as its own program; tests host it in process.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace FileServicesStandIn
{
    public sealed class FileServicesStandIn
    {
        private static readonly Regex m_dataUrl = new Regex(@"^data:image/png;base64,(?<data>.+)$", RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly byte[] m_pngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        private readonly string m_root;
        private long m_number;

        /// <summary>
        /// Keeps the files under root (storage/ and temp/ for the upload service, screenshots/ for the screenshot service).
        /// </summary>
        public FileServicesStandIn(string root)
        {
            m_root = Path.GetFullPath(root);
            Directory.CreateDirectory(StoragePath);
            Directory.CreateDirectory(TempPath);
            Directory.CreateDirectory(ScreenshotsPath);
            m_number = DateTime.UtcNow.Ticks;
        }

        public string StoragePath => Path.Combine(m_root, "storage");

        public string TempPath => Path.Combine(m_root, "temp");

        public string ScreenshotsPath => Path.Combine(m_root, "screenshots");

        /// <summary>
        /// Names of the screenshots received, newest last.
        /// </summary>
        public ConcurrentQueue<string> Screenshots { get; } = new ConcurrentQueue<string>();

        public void MapEndpoints(IEndpointRouteBuilder app)
        {
            // The handlers are typed as Func so that their IResult is written (as a RequestDelegate it would be dropped).
            app.MapPost("/api/UpdateScreen", (Func<HttpContext, Task<IResult>>)UpdateScreenAsync);
            app.MapPost("/UploadService/upload", (Func<HttpContext, Task<IResult>>)UploadAsync);
            app.MapDelete("/UploadService/temp", (Func<HttpContext, IResult>)DeleteTemp);
            app.MapGet("/UploadService/info", (Func<HttpContext, IResult>)Info);
            app.MapGet("/UploadService/file", (Func<HttpContext, IResult>)Download);
            app.MapGet("/UploadService/hash", (Func<HttpContext, Task<IResult>>)HashAsync);
        }

        private async Task<IResult> UpdateScreenAsync(HttpContext context)
        {
            var form = await context.Request.ReadFormAsync();
            var match = m_dataUrl.Match(form["files"].ToString());
            if (!match.Success)
            {
                return Results.BadRequest("files: a PNG data URL is expected");
            }

            var bytes = Convert.FromBase64String(match.Groups["data"].Value);
            if (bytes.Length < m_pngSignature.Length || !bytes.AsSpan(0, m_pngSignature.Length).SequenceEqual(m_pngSignature))
            {
                return Results.BadRequest("files: not a PNG image");
            }

            var name = Guid.NewGuid().ToString("N") + ".png";
            await File.WriteAllBytesAsync(Path.Combine(ScreenshotsPath, name), bytes);
            Screenshots.Enqueue(name);
            return Results.Json(new { urls = new[] { "/" + name } });
        }

        /// <summary>
        /// A part of a file: name, offset, total size, user (folder) and unique (prefix the stored name
        /// with a number); the body is the part. The last part moves the file into the storage.
        /// </summary>
        private async Task<IResult> UploadAsync(HttpContext context)
        {
            var query = context.Request.Query;
            var name = SafeName(query["name"]);
            var user = SafeName(query["user"]);
            if (name == null || !long.TryParse(query["offset"], out var offset) || !long.TryParse(query["total"], out var total) || offset < 0 || total < 0)
            {
                return Results.BadRequest("name, offset and total are expected");
            }

            var temp = Path.Combine(TempPath, (user ?? "_") + "_" + name);
            await using (var stream = new FileStream(temp, offset == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                await context.Request.Body.CopyToAsync(stream);
            }

            var length = new FileInfo(temp).Length;
            if (length < total)
            {
                return Results.Json(new { RelFilePath = (string)null, Received = length });
            }

            var folder = Path.Combine(user ?? string.Empty, DateTime.Now.ToString("yyyyMMdd"));
            var storedName = query["unique"] == "false" ? name : Interlocked.Increment(ref m_number) + "_" + name;
            var relPath = Path.Combine(folder, storedName).Replace('\\', '/');
            Directory.CreateDirectory(Path.Combine(StoragePath, folder));
            File.Move(temp, Path.Combine(StoragePath, relPath), true);
            return Results.Json(new { RelFilePath = relPath, Received = length });
        }

        private IResult DeleteTemp(HttpContext context)
        {
            var temp = Path.Combine(TempPath, (SafeName(context.Request.Query["user"]) ?? "_") + "_" + SafeName(context.Request.Query["name"]));
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }

            return Results.Ok();
        }

        private IResult Info(HttpContext context)
        {
            var path = StoredPath(context.Request.Query["path"]);
            if (path == null || !File.Exists(path))
            {
                return Results.NotFound();
            }

            return Results.Json(new { FileName = Path.GetFileName(path), Size = new FileInfo(path).Length });
        }

        private IResult Download(HttpContext context)
        {
            var path = StoredPath(context.Request.Query["path"]);
            return path == null || !File.Exists(path) ? Results.NotFound() : Results.File(path, "application/octet-stream");
        }

        /// <summary>
        /// The hash of a stored file as lowercase hex, for SHA-1 (1.3.14.3.2.26), SHA-256
        /// (2.16.840.1.101.3.4.2.1) and, through BouncyCastle, GOST R 34.11-2012 256/512
        /// (1.2.643.7.1.1.2.2, 1.2.643.7.1.1.2.3) and GOST R 34.11-94 (1.2.643.2.2.9); other algorithms are refused.
        /// </summary>
        private async Task<IResult> HashAsync(HttpContext context)
        {
            var path = StoredPath(context.Request.Query["path"]);
            if (path == null || !File.Exists(path))
            {
                return Results.NotFound();
            }

            var oid = context.Request.Query["alg"].ToString();
            if (oid is "1.2.643.7.1.1.2.2" or "1.2.643.7.1.1.2.3" or "1.2.643.2.2.9")
            {
                var digest = Org.BouncyCastle.Security.DigestUtilities.GetDigest(oid);
                var result = new byte[digest.GetDigestSize()];
                var data = await File.ReadAllBytesAsync(path);
                digest.BlockUpdate(data, 0, data.Length);
                digest.DoFinal(result, 0);
                return Results.Text(Convert.ToHexString(result).ToLowerInvariant());
            }

            HashAlgorithm algorithm = oid switch
            {
                "1.3.14.3.2.26" => SHA1.Create(),
                "2.16.840.1.101.3.4.2.1" => SHA256.Create(),
                _ => null
            };
            if (algorithm == null)
            {
                return Results.BadRequest("unsupported hash algorithm");
            }

            using (algorithm)
            await using (var stream = File.OpenRead(path))
            {
                return Results.Text(Convert.ToHexString(await algorithm.ComputeHashAsync(stream)).ToLowerInvariant());
            }
        }

        /// <summary>
        /// The full path of a stored file, or null for a path that leaves the storage.
        /// </summary>
        private string StoredPath(string relPath)
        {
            if (string.IsNullOrEmpty(relPath))
            {
                return null;
            }

            var path = Path.GetFullPath(Path.Combine(StoragePath, relPath));
            return path.StartsWith(StoragePath + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? path : null;
        }

        private static string SafeName(string name)
        {
            name = Path.GetFileName(name ?? string.Empty);
            return string.IsNullOrEmpty(name) || name == "." || name == ".." ? null : name;
        }
    }
}

/*
 * Streams a file to the HTTP response as an attachment download, in chunks whose size adapts to
 * how fast each write completes. The async and sync paths repeat the same steps: check that the
 * file exists, clear the response, set status 200 and the download headers, then read and write
 * until the file ends or the client aborts. Any failure is logged and the connection aborted. Only
 * the async path can delete the file after sending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Allabex.Core.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;

namespace web_core.Models
{
    public class FileActionResult : ActionResult
    {
        private readonly ILogger m_logger;

        public readonly string PathToFile;
        public readonly string FileName;
        public readonly string Mime;
        /// <summary>
        /// Удалить файл после завершения передачи
        /// </summary>
        public bool DeleteFileAfterTransfer { get; set; }

        public FileActionResult(string pathToFile, string fileName, string mime, ILogger logger)
        {
            PathToFile = pathToFile;
            FileName = fileName;
            Mime = mime;
            m_logger = logger;
        }

        /// <summary>
        /// File name and MIME type are taken from the path, so /tmp/report.xlsx gives report.xlsx
        /// and the type mapped for .xlsx.
        /// </summary>
        public FileActionResult(string pathToFile, ILogger logger)
        {
            PathToFile = pathToFile;
            FileName = Path.GetFileName(pathToFile);
            Mime = MimeTypes.GetMimeType2(Path.GetExtension(pathToFile));
            m_logger = logger;
        }

        public override async Task ExecuteResultAsync(ActionContext context)
        {
            try
            {
                var fInfo = new FileInfo(PathToFile);
                if (!fInfo.Exists)
                {
                    throw new FileNotFoundException("The file was not found.", PathToFile);
                }

                // The file opens for reading, with default sharing for reading only, so another
                // writer cannot open it during the transfer.
                await using (var file = new FileStream(PathToFile, FileMode.Open, FileAccess.Read))
                {
                    using (var r = new BinaryReader(file))
                    {
                        long startBytes = 0;
                        // The response is cleared before headers are added, because TryAdd does
                        // not replace a header that is already present.
                        context.HttpContext.Response.Clear();

                        context.HttpContext.Response.StatusCode = 200;

                        // Accept-Ranges is announced, but the response always carries the whole
                        // file with status 200.
                        context.HttpContext.Response.Headers.TryAdd("Accept-Ranges", "bytes");
                        var contentDisposition = new ContentDispositionHeaderValue("attachment");
                        contentDisposition.SetHttpFileName(FileName);
                        context.HttpContext.Response.Headers.TryAdd("Content-Disposition",
                            contentDisposition.ToString());
                        // startBytes stays 0, so Content-Length is the full file length.
                        context.HttpContext.Response.Headers.TryAdd("Content-Length",
                            (file.Length - startBytes).ToString());
                        context.HttpContext.Response.Headers.TryAdd("Connection", "Keep-Alive");
                        context.HttpContext.Response.Headers.TryAdd("Content-Type", Mime);

                        var packetSize = 32768;
                        var buffer = r.ReadBytes(packetSize);

                        var watch = new Stopwatch();
                        // The loop stops at end of file, when ReadBytes returns an empty array, or
                        // when the request is aborted.
                        while (buffer.Length != 0 && !context.HttpContext.RequestAborted.IsCancellationRequested)
                        {
                            watch.Reset();
                            watch.Start();
                            await context.HttpContext.Response.Body.WriteAsync(buffer);
                            await context.HttpContext.Response.Body.FlushAsync();
                            buffer = r.ReadBytes(packetSize);

                            watch.Stop();
                            var ts = watch.Elapsed;
                            // The timing covers the write, the flush and the next read. Each
                            // iteration under 300 ms adds 32 KB to the size of the following read,
                            // so 32 KB becomes 64 KB and then 96 KB.
                            if (ts.TotalMilliseconds < 300) packetSize += 32768;
                            // A slower chunk shrinks the next read, never below 32 KB; a time of
                            // exactly 300 ms changes nothing.
                            if (ts.TotalMilliseconds > 300 && packetSize > 32768) packetSize -= 32768;
                        }

                        r.Close();

                        // A non-empty buffer after the loop means the client aborted before the
                        // end. The exception goes to the catch below, which logs it, aborts the
                        // connection and skips the file deletion.
                        if (buffer.Length != 0) throw new Exception("Ошибка. Передача данных неожиданно оборвалась");
                    }
                }

                // Deletion runs only after the whole file was written without error.
                if (DeleteFileAfterTransfer)
                {
                    await UtilsFile.DeleteAsync(PathToFile);
                }
            }
            catch (AggregateException ex)
            {
                // An AggregateException is logged with its inner exceptions. In both catches the
                // connection is aborted, because data may already have been flushed to the client.
                m_logger.LogError(@"!  FileActionResult ExecuteResultAsync error  ", ex.InnerExceptions);
                context.HttpContext.Abort();
            }
            catch (Exception ex)
            {
                m_logger.LogError(@"!  FileActionResult ExecuteResultAsync error  ", ex);
                context.HttpContext.Abort();
            }
        }

        /// <summary>
        /// Blocking counterpart of ExecuteResultAsync with the same headers and adaptive chunking.
        /// It URL-encodes the file name in UTF-8 and has no deletion step.
        /// </summary>
        public override void ExecuteResult(ActionContext context)
        {
            try
            {
                var fInfo = new FileInfo(PathToFile);
                if (!fInfo.Exists)
                {
                    throw new FileNotFoundException("The file was not found.", PathToFile);
                }

                using (var file = new FileStream(PathToFile, FileMode.Open, FileAccess.Read))
                {
                    context.HttpContext.Response.StatusCode = 200;
                    using (var r = new BinaryReader(file))
                    {
                        long startBytes = 0;
                        context.HttpContext.Response.Clear();

                        context.HttpContext.Response.Headers.TryAdd("Accept-Ranges", "bytes");
                        var contentDisposition = new ContentDispositionHeaderValue("attachment");
                        contentDisposition.SetHttpFileName(System.Web.HttpUtility.UrlEncode(FileName, System.Text.Encoding.UTF8));
                        context.HttpContext.Response.Headers.TryAdd("Content-Disposition",
                            contentDisposition.ToString());
                        context.HttpContext.Response.Headers.TryAdd("Content-Length",
                            (file.Length - startBytes).ToString());
                        context.HttpContext.Response.Headers.TryAdd("Content-Type", Mime);
                        context.HttpContext.Response.Headers.TryAdd("Connection", "Keep-Alive");

                        var packetSize = 32768;
                        var buffer = r.ReadBytes(packetSize);

                        var watch = new Stopwatch();
                        while (buffer.Length != 0 && !context.HttpContext.RequestAborted.IsCancellationRequested)
                        {
                            watch.Reset();
                            watch.Start();
                            context.HttpContext.Response.Body.Write(buffer);
                            context.HttpContext.Response.Body.Flush();
                            buffer = r.ReadBytes(packetSize);

                            watch.Stop();
                            var ts = watch.Elapsed;
                            if (ts.TotalMilliseconds < 300) packetSize += 32768;
                            if (ts.TotalMilliseconds > 300 && packetSize > 32768) packetSize -= 32768;
                        }

                        r.Close();

                        if (buffer.Length != 0) throw new Exception("Ошибка. Передача данных неожиданно оборвалась");
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.LogError(@"!  FileActionResult ExecuteResultAsync error  ", ex);
                context.HttpContext.Abort();
            }
        }
    }
}

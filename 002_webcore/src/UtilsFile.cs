/*
 * Helpers for file work in a web app: streaming a file to an HTTP response, building the login
 * warning text, cleaning file names, copying, moving and deleting files, writing HTML protocol
 * files and reading a whole stream into a byte array. The methods are static and share no state.
 * Copy, move and delete build on one another: a move is a copy followed by a delete, and a copy
 * deletes any existing target first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Allabex.Core;
using Allabex.Core.Configuration;
using Allabex.Core.DomainModels.Message;
using Allabex.Core.Native;
using Allabex.Core.Serialization.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using web_core.Controllers;
using Utils = Allabex.Core.Utils;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace web_core
{
    /// https://docs.microsoft.com/ru-ru/aspnet/core/fundamentals/dependency-injection?view=aspnetcore-3.1
    /// https://docs.microsoft.com/ru-ru/aspnet/core/fundamentals/http-context?view=aspnetcore-3.1
    public static class UtilsFile
    {
        /// <summary> Вывод в поток потоковых данных для скачки </summary>
        /// <param name="mime"> ex: "application/octet-stream" </param>
        // https://lokad.github.io/lokad-shared-libraries/api/Lokad.Shared.IO.StreamUtil.html#Lokad_Shared_IO_StreamUtil_ReadAll_System_IO_Stream_System_Int32_
        //https://code.msdn.microsoft.com/How-to-avoid-large-object-85f2c80f
        //https://msdn.microsoft.com/ru-ru/library/system.runtime.gcsettings.largeobjectheapcompactionmode(v=vs.110).aspx

        public static void ResponseStream(HttpResponse response,
        HttpContext context, Stream file, string fileName, string mime)
        {
            using BinaryReader br = new BinaryReader(file);
            const long startBytes = 0;
            long byteSize = file.Length - startBytes;

            // Очистка заголовка и тела ответа.
            response.Clear();
            // Content-Length is the whole stream length, since the start offset is fixed at zero.
            // The file name is URL-encoded as UTF-8 so that non-ASCII names survive in the header.
            response.Headers["Accept-Ranges"] = "bytes";
            response.Headers["Content-Disposition"] = "attachment;filename=" + HttpUtility.UrlEncode(fileName, Encoding.UTF8);
            response.Headers["Content-Length"] = byteSize.ToString();
            response.Headers["Connection"] = "Keep-Alive";

            // Передача данных.
            int packetSize = 32768;
            // The packet size adapts each round, timed over one write, flush and the next read.
            // Under 300 ms adds 32768 bytes, so a fast first round moves from 32768 to 65536. Over
            // 300 ms removes 32768 but never goes below 32768. Exactly 300 ms leaves it as it is.
            byte[] readBuffer = br.ReadBytes(packetSize);
            var sw = new Stopwatch();
            while (readBuffer.Length > 0 && !context.RequestAborted.IsCancellationRequested)
            {
                sw.Reset();
                sw.Start();
                response.Body.Write(readBuffer);
                response.Body.Flush();
                readBuffer = br.ReadBytes(packetSize);
                sw.Stop();
                var ts = sw.Elapsed;
                if (ts.TotalMilliseconds < 300) packetSize += 32768;
                if (ts.TotalMilliseconds > 300 && packetSize > 32768) packetSize -= 32768;
            }
            br.Close();

            // A non-empty buffer after the loop means the loop stopped because the request was
            // aborted, not because the stream ran out, so the transfer counts as incomplete.
            if (readBuffer.Length > 0) throw new Exception("Ошибка. Передача данных неожиданно оборвалась");
        }

        public static async Task<string> GetLoginInfoTextAsync(ILogger logger, bool isAdmin = false, CancellationToken cancellationToken = default)
        {
            string warningText = string.Empty;
            // An empty configured path yields an empty string. "%app%" is replaced with the parent
            // directory of the web root.
            var msgFullName = CustomSettings<SystemSettings, PlatformConfigSection>.Config.WarningMessageFile;
            if (!string.IsNullOrEmpty(msgFullName))
            {
                msgFullName = msgFullName.Replace("%app%", Directory.GetParent(BaseServiceContext.WebRootPath).FullName);
                if (System.IO.File.Exists(msgFullName))
                {
                    warningText = await System.IO.File.ReadAllTextAsync(msgFullName, Encoding.UTF8, cancellationToken);
                    // Only text starting with "[" is treated as a JSON list of messages. Any other
                    // file content is returned unchanged.
                    if (warningText.StartsWith("["))
                    {
                        try
                        {
                            if (JsonConvert.DeserializeObject(warningText, typeof(List<WarningMessages>)) is List<WarningMessages> messages)
                            {
                                if (!isAdmin)
                                {
                                    for (int i = 0; i < messages.Count; i++)
                                    {
                                        var msg = messages[i];
                                        // A non-admin keeps a message only while the current time
                                        // is strictly after dateBegin and strictly before dateEnd.
                                        // A missing bound is open. Admins get every message.
                                        if ((!msg.dateBegin.HasValue || msg.dateBegin < DateTime.Now)
                                        && (!msg.dateEnd.HasValue || msg.dateEnd > DateTime.Now))
                                        { }
                                        else
                                        {
                                            // The i-- makes the loop check the element that shifts
                                            // into slot i after the removal.
                                            messages.RemoveAt(i--);
                                        }
                                    }
                                }
                                warningText = InternalSerializer.JsonSerialize(messages);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A parse or filter failure returns an empty string, not the raw file
                            // text.
                            logger.LogWarning(ex, "Ошибка обработки уведомления логина");
                            return string.Empty;
                        }
                    }
                }
            }

            return warningText;
        }


        /// <summary>
        /// Убирание недопустимых символов и . 
        /// В данном методе не допускается указание пути
        /// !!! Обратить внимание на метод Path.Combine, если указывается path!!!!
        /// </summary>
        public static string ReplaceInvalidCharacters(string fileName)
        {
            // The removed set is whatever the platform reports as invalid for file names and
            // paths. The replacements below then turn any remaining slashes into dashes and drop
            // ':', '*', '?', '"' and "..".
            var invalidChars = Path.GetInvalidFileNameChars().Concat(Path.GetInvalidPathChars()).ToArray();
            var newFileName = invalidChars.Aggregate(fileName,
                (current, c) => current.Replace(c.ToString(), string.Empty));

            newFileName = newFileName.Replace(@"\", @"/");
            newFileName = newFileName.Replace(@"/", "-");
            newFileName = newFileName.Replace(":", "");
            newFileName = newFileName.Replace("*", "");
            newFileName = newFileName.Replace("?", "");
            // Replace works left to right without overlaps, so "a...b" becomes "a.b" and a single
            // dot can remain.
            newFileName = newFileName.Replace("..", "");
            newFileName = newFileName.Replace("\"", "");

            return newFileName;
        }

        public static async Task CopyFileWithBufferAsync(StreamReader source, StreamWriter destination)
        {
            // The copy runs in 4096-character chunks until a read returns 0. The destination is
            // not flushed here, so the caller must flush or dispose it.
            char[] buffer = new char[0x1000];
            int numRead;

            while ((numRead = await source.ReadAsync(buffer, 0, buffer.Length)) != 0)
            {
                await destination.WriteAsync(buffer, 0, numRead);
            }
        }

        public static async Task CopyFileAsync(string sourceFile, string destFile)
        {
            // The source is opened before the existing target is deleted. A missing or locked
            // source therefore throws while the old target is still in place.
            await using FileStream sourceStream = File.Open(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (File.Exists(destFile)) await DeleteAsync(destFile);
            await using FileStream destinationStream = File.Create(destFile);
            await sourceStream.CopyToAsync(destinationStream);
        }

        public static async Task MoveFileAsync(string sourceFile, string destFile)
        {
            await CopyFileAsync(sourceFile, destFile);
            // The source is deleted only after the copy finishes. If the copy throws, the source
            // file stays.
            await DeleteAsync(sourceFile);
        }

        public static Task DeleteAsync(string fileName)
        {
            var file = new FileInfo(fileName);
            return Task.Factory.StartNew(file.Delete);
        }

        private static async Task SaveTextToFileAsync(string path, string content)
        {
            try
            {
                // Passing false for append overwrites any existing file. Every failure is rethrown
                // wrapped, with the original as the inner exception.
                await using var writer = new StreamWriter(path, false, Encoding.UTF8);
                await writer.WriteAsync(content);
                writer.Close();
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при сохранении текста в файл", e);
            }
        }

        public static async Task<string> CreateFileHtmlProtocolAsync(HttpContext context, UserSession user, string htmlText)
        {
            // A new GUID name keeps protocol files from colliding. The text is written to the
            // physical protocol path, and the returned virtual path is built for this context and
            // user.
            string fname = $"{Guid.NewGuid()}.htm";
            await SaveTextToFileAsync(PathProvider.ProtocolPathPhis(fname), Utils.FontSizeAdjust(htmlText));
            return PathProvider.ProtocolPathVirtual(context, user, fname);
        }

        public static async Task CreateDirectoryAsync(string path)
        {
            if (!Directory.Exists(path))
                await Task.Run(() => Directory.CreateDirectory(path));
        }

        public async static Task<byte[]> ReadAsyncFull(this Stream stream, CancellationToken cancellationToken = default)
        {
            List<byte> allBytes = new List<byte>();
            // The buffer is sized to Length, so the stream must support Length. A zero length
            // gives an empty buffer and an empty result.
            long length = stream.Length;
            byte[] buffer = new byte[length];
            while ((length = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                allBytes.AddRange(buffer.Take((int)length));
            }
            return allBytes.ToArray();
        }
    }
}

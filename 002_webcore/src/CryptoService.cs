/*
 * Reads the client TLS certificate from the HTTP connection, builds an expiry warning for it, and
 * stamps signature information into uploaded documents. AddStamp may first turn an Excel workbook
 * into PDF, then tries to stamp the bytes in memory. If that throws, it writes the bytes to the
 * user's uploads folder, stamps the file there and reads it back. Every outcome returns the data
 * plus a flag saying whether conversion happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using App_Code.WebSigner;
using Allabex.Core.Configuration;
using Allabex.Core.DomainObjects;
using Allabex.Core.Security;
using Allabex.DXCellConvert;
using Allabex.WCF.UploadService.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace web_core
{
    public class NotRegisteredInDatabaseException : Exception
    {
        public NotRegisteredInDatabaseException()
        {
        }
    }

    public class CryptoService
    {
        /// <summary>
        /// Вычисление серийного номера клиентского сертификата
        /// </summary>
        public static string SerialNumber(HttpContext context, ILogger logger)
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert;
            try
            {
                cert = context.Connection.ClientCertificate;
            }
            catch (Exception ex)
            {
                cert = null;
                logger.LogWarning(ex, "Ошибка получения сертификата из контекста");
            }
            // A missing certificate, one with an empty Subject, or a null serial all give an empty
            // string, so callers test only for emptiness.
            return cert == null || cert.Subject.Length == 0 ? string.Empty : cert.SerialNumber ?? string.Empty;
        }
        public static string GetWarningMessageBeforeCertEnd(HttpContext context, ILogger logger)
        {
            bool warnAdd = true;
            // An empty serial means no usable certificate, so no warning is built and NotAfter is
            // never read.
            return Utils.IsStringEmpty(SerialNumber(context, logger))
                ? string.Empty
                : BaseCryptoService.GetWarningMessageBeforeCertEnd("Срок действия сертификата SSL", context.Connection.ClientCertificate.NotAfter,
                    CustomSettings<SystemSettings, PlatformConfigSection>.Config.NumDaysWarnBeforeCertEnd, ref warnAdd);
        }

        /// <summary>
        /// Each access builds a new instance and reads the warning-days setting at that moment.
        /// </summary>
        public static SignerSettings SignerSettings =>
            new SignerSettings
            {
                SecretKeyValidity = 458,
                NumDaysWarnBeforeCertEnd = CustomSettings<SystemSettings, PlatformConfigSection>.Config.NumDaysWarnBeforeCertEnd
            };


        public static async Task<Tuple<byte[], bool>> AddStamp(byte[] data, List<CertInfo> certs, TransferFileInfo fileInfo, UserSession userSession, ILogger logger)
        {
            string extension = Path.GetExtension(fileInfo.FileName).Replace(".", "").ToLower();
            StringBuilder errorStringBuilder = new StringBuilder();

            bool converted = false;
            // Only the first certificate's mode decides conversion, and only for xls or xlsx; for
            // example "Report.XLSX" becomes "xlsx" above and qualifies.
            bool convert = certs?.Count > 0 &&
                           (certs[0].InsertEPStamp == CertInfo.InsertEPStampMode.InsertAfterSignaturing ||
                            certs[0].InsertEPStamp == CertInfo.InsertEPStampMode.InsertBeforeSignaturing) &&
                           new[] { "xls", "xlsx" }.Contains(extension);
            if (convert)
            {
                // The parse ignores case; if it fails, the workbook is stamped unconverted under
                // its own extension.
                if (Enum.TryParse(extension, true, out Helper.ExcelDocumentFormat format))
                {
                    Helper.ConvertExcelToPdf(ref data, format);
                    extension = "pdf";
                    converted = true;
                }
            }

            try
            {
                Helper.AddCertInfo(ref data, extension, certs, errorStringBuilder, false);
                return new Tuple<byte[], bool>(data, converted);
            }
            catch (Exception e)
            {
                logger.LogError(e, $"Ошибка при вставке штампа (by ref byte[]). {errorStringBuilder}");

                try
                {
                    errorStringBuilder = new StringBuilder();
                    // Replace removes every occurrence of the checksum plus underscore, so
                    // "ab12_a.xlsx" with checksum "ab12" becomes "a.xlsx".
                    string fileName = fileInfo.FileName.Replace(fileInfo.Checksum + "_", "");
                    string uploadsPath = Path.GetFullPath(PathProvider.GetUserPhysicalUploads(userSession));
                    string filePath = Path.GetFullPath(Path.Combine(uploadsPath, fileName));
                    // The trailing separator keeps a sibling folder such as "uploads2" from
                    // matching a prefix of "uploads".
                    string uploadsPrefix = uploadsPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (!filePath.StartsWith(uploadsPrefix, StringComparison.Ordinal))
                        throw new UnauthorizedAccessException($"Недопустимое имя файла: {fileName}");
                    await using (FileStream fileStream = File.Create(filePath))
                    {
                        await fileStream.WriteAsync(data, 0, data.Length);
                        // Closes the stream, so the written bytes reach disk before the path-based
                        // stamping opens the file.
                        await fileStream.DisposeAsync();
                        Helper.AddCertInfo(filePath, certs, errorStringBuilder, false);
                        byte[] res = await File.ReadAllBytesAsync(filePath);
                        return new Tuple<byte[], bool>(res, converted);
                    }
                }
                catch (Exception e2)
                {
                    logger.LogError(e2, $"Ошибка при вставке штампа (by file path). {errorStringBuilder}");
                }
            }

            // Reached only when both stamping attempts failed; the current bytes come back with
            // the flag set to false.
            return new Tuple<byte[], bool>(data, false);
        }
    }
}

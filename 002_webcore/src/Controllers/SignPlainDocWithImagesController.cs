/*
 * Handles signing of plain documents with attached images as one flavor of SignController.
 * PrepareDataForShowAndHash turns text items into base64 in the database text encoding and bundles
 * them with the user's certificate filters. TuneResult is given ShowDataForSignAndSign and
 * SaveSignaturesToDb as the step names. DownloadHash replaces the data of items flagged IsOD with
 * a hash from the upload service. SaveSignaturesToDb passes the signed items to DataCommon for
 * storage.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App_Code.WebSigner;
using Allabex.Core.Collections;
using Allabex.Meta.DomainObjects.Adapters;
using Microsoft.Extensions.Logging;
using web_core.Models;
using web_core.Models.WebSigner;

namespace web_core.Controllers
{
    public class SignPlainDocWithImagesController : SignController<SignPlainDocWithImagesController>
    {
        public SignPlainDocWithImagesController(IServiceProvider serviceProvider, ILogger<SignController<SignPlainDocWithImagesController>> logger, ISessionStorage sessionStorage, IUserSessionStorage userSessionStorage) : base(serviceProvider, logger, sessionStorage, userSessionStorage)
        {
            Name = "SignPlainDocWithImagesController";
        }

        /// <summary>
        /// Подготовка данных документа к показу и вычислению хэша
        /// </summary>
        public async Task<object> PrepareDataForShowAndHash(List<DataForSign> data, string objCode, CancellationToken cancellationToken = default)
        {
            // Items flagged IsOD keep their data here; DownloadHash is the step that turns those
            // into hashes.
            foreach (var item in data)
            {
                // As in GetDataForSign, empty text stays empty, not base64.
                if (!item.IsOD && !String.IsNullOrEmpty(item.Data))
                {
                    // For example, the text abc becomes the bytes 61 62 63 and is sent as YWJj.
                    // The bytes, and so the hash the client computes, depend on
                    // SigningDbTextEncoding.
                    item.Data = Convert.ToBase64String(SigningDbTextEncoding.GetBytes(item.Data));
                }
            }
            var certFilters = await DataCommon.GetCertFilters(UserSession, cancellationToken);
            var res = new Dictionary<string, object>
            {
                { "data", data },
                { "objCode", objCode },
                { "certFilters", certFilters }
            };
            return TuneResult(res, "ShowDataForSignAndSign", "SaveSignaturesToDb");
        }

        /// <summary>
        /// Получение хэшей прикрепленных файлов с файл-сервера
        /// </summary>
        public async Task<List<DataForSign>> DownloadHash(List<DataForSign> data, string hashAlgOid)
        {
            foreach (var item in data)
            {
                if (!item.IsOD) continue;
                try
                {
                    // A new UploadServiceWrapper is built for each item. The value in Data is
                    // passed to GetFileHashAsync and then overwritten with the returned hash,
                    // while File receives the stored file name.
                    var (hash, fileInfo) = await new UploadServiceWrapper(GetAdapter<ImagesListAdapter>(), SessionStorage).GetFileHashAsync(UserSession, item.Data, hashAlgOid, default);
                    item.File = fileInfo.FileName;
                    item.Data = hash;
                }
                catch (ArgumentNullException e) when (e.ParamName != null && (e.ParamName.Equals("text") || e.ParamName.Equals("data")))
                {
                    // Only an ArgumentNullException naming text or data is caught; it is recorded
                    // on the item and the loop goes on. Any other failure ends the whole call.
                    item.Error = "Нет данных для подписи";
                }
            }
            return data;
        }

        /// <summary>
        /// Запись подписей в БД
        /// </summary>
        public async Task<object> SaveSignaturesToDb(List<DataForSign> data, string objCode, SerializableStringDictionary objParamsForSave)
        {
            return await DataCommon.SaveSignaturesToDb(data, objCode, objParamsForSave, UserSession, Logger, SigningDbTextEncoding, GetAdapter<ImagesListAdapter>(), GetAdapter<SignAdapter>(), SessionStorage, default);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Collections;
using Allabex.Core.DomainModels;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.Adapters.Signature;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using App_Code.WebSigner;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Npgsql;

namespace web_core.Models.WebSigner
{
    /// <summary>
    /// Серверная часть подписания: данные документов для подписи (сервисный режим SIGN_DATA объекта), хэши файлов
    /// с файлового хранилища, проверка и запись подписей, фильтры сертификатов пользователя.
    /// </summary>
    public static class DataCommon
    {
        /// <summary>
        /// Сервисный режим объекта, процедура которого отдаёт данные для подписи.
        /// </summary>
        public const string SIGN_DATA_MODE = "SIGN_DATA";

        /// <summary>
        /// Ошибка элемента без данных для подписи (пустой файл).
        /// </summary>
        public const string NO_DATA_MESSAGE = "Нет данных для подписи";

        /// <summary>
        /// Данные документов <paramref name="links"/> (через запятую; "null" — нет ссылок) объекта
        /// <paramref name="objCode"/> для подписи: по элементу на текст документа (у документа XML — base64 его байтов
        /// и шаблон SignedInfo) и на каждый прикреплённый файл (IsOD; Data и Url — путь файла в хранилище).
        /// </summary>
        public static async Task<List<DataForSign>> GetDataForSign(UserSession user, string links, string objCode,
            SerializableStringDictionary objParamsForGetData, ServiceModuleAdapter serviceModuleAdapter, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(objCode))
            {
                throw new SoftException("Не передан код подписываемых документов Objcode");
            }

            var parameters = new SerializableStringDictionary();
            if (objParamsForGetData != null)
            {
                foreach (var pair in objParamsForGetData)
                {
                    parameters[pair.Key] = pair.Value;
                }
            }
            parameters["@objCode"] = objCode;

            var identifier = new ServiceModuleIdentifier
            {
                ObjectCode = objCode,
                Mode = SIGN_DATA_MODE,
                Links = (links ?? string.Empty).Split(',').Select(link => link.Trim())
                    .Where(link => link.Length > 0 && !link.Equals("null", StringComparison.OrdinalIgnoreCase)).ToList(),
                ObjectParameters = parameters
            };
            if (identifier.Links.Count == 0)
            {
                throw new SoftException("Не переданы линки документов Links");
            }

            var result = await serviceModuleAdapter.ServiceModuleAsync(CoreManager.CreateCommandArguments(user), identifier, cancellationToken);
            var data = new List<DataForSign>();
            if (result?.Data == null || result.Data.Tables.Count == 0)
            {
                return data;
            }

            foreach (DataRow row in result.Data.Tables[0].Rows)
            {
                var item = new DataForSign
                {
                    Id = (Guid)row["id"],
                    Link = Convert.ToInt32(row["link"]),
                    IsOD = (bool)row["is_od"],
                    Data = row["data"] as string,
                    ViewData = row["view_data"] as string,
                    File = row["file"] as string,
                    SignedInfo = row["signed_info"] as string,
                    DocNote = row["doc_note"] as string,
                    TypeDoc = row["type_doc"] as string,
                    TableName = row["table_name"] as string,
                    DbObject = row["db_object"] as string
                };
                if (item.IsOD)
                {
                    item.Url = item.Data;
                }
                if (row["data_values"] is string values)
                {
                    item.DataValues = JsonConvert.DeserializeObject<List<DataForSign.SignDataValues>>(values);
                }
                data.Add(item);
            }

            return data;
        }

        /// <summary>
        /// Хэши прикреплённых файлов (IsOD) по алгоритму <paramref name="hashAlgOid"/> с файлового хранилища: Data
        /// элемента становится хэшем (как его даёт хранилище: hex), File — именем файла; пустой файл даёт ошибку элемента
        /// <see cref="NO_DATA_MESSAGE"/>.
        /// </summary>
        public static async Task DownloadHashAndUpdateData(UserSession user, List<DataForSign> data, string hashAlgOid,
            ImagesListAdapter imagesListAdapter, ISessionStorage sessionStorage, CancellationToken cancellationToken)
        {
            var wrapper = new UploadServiceWrapper(imagesListAdapter, sessionStorage);
            foreach (var item in data.Where(item => item.IsOD))
            {
                try
                {
                    var (hash, fileInfo) = await wrapper.GetFileHashAsync(user, item.Url ?? item.Data, hashAlgOid, cancellationToken);
                    item.File = fileInfo.FileName;
                    item.Data = hash;
                }
                catch (ArgumentNullException e) when (e.ParamName == "data")
                {
                    item.Error = NO_DATA_MESSAGE;
                }
            }
        }

        /// <summary>
        /// Проверяет подписи элементов и записывает их в базу с параметрами записи. Текст проверяется по байтам,
        /// которые получил клиент (в кодировке <paramref name="dbEncoding"/>, как текст хранится в базе), файл — по
        /// хэшу из хранилища, SignedInfo документа XML — по сертификату подписавшего и хэшу текста документа в базе.
        /// Элемент с ошибкой не записывается: ошибка остаётся в его Error, у записанного — ссылка подписи в SignatureLink.
        /// </summary>
        /// <returns>Элементы с результатом записи.</returns>
        public static async Task<object> SaveSignaturesToDb(List<DataForSign> data, string objCode, SerializableStringDictionary objParamsForSave,
            UserSession user, ILogger logger, Encoding dbEncoding, ImagesListAdapter imagesListAdapter, SignAdapter signAdapter,
            ISessionStorage sessionStorage, CancellationToken cancellationToken = default)
        {
            if (data == null || data.Count == 0)
            {
                throw new SoftException(NO_DATA_MESSAGE);
            }

            var saveParameters = JsonConvert.SerializeObject(objParamsForSave ?? new SerializableStringDictionary());
            var wrapper = new UploadServiceWrapper(imagesListAdapter, sessionStorage);
            foreach (var item in data)
            {
                if (!string.IsNullOrEmpty(item.Error))
                {
                    continue;
                }

                try
                {
                    var record = await CheckAsync(item, objCode, user, dbEncoding, wrapper, cancellationToken);
                    record.Item = item.Id;
                    record.Signature = item.Signature;
                    record.Level = item.Level;
                    record.SigType = item.SigType;
                    var link = await signAdapter.SaveSignatureAsync(CoreManager.CreateCommandArguments(user), record, saveParameters, cancellationToken);
                    item.SignatureLink = link.ToString();
                }
                catch (Exception ex) when (ex is SignatureCheckException || ex is PostgresException || ex is SoftException)
                {
                    item.Error = ex is PostgresException pg ? pg.MessageText : ex.Message;
                    logger?.LogWarning("Подпись элемента {Item} документа {Link} объекта {ObjCode} не записана: {Error}", item.Id, item.Link, objCode, item.Error);
                }
            }

            return data;
        }

        /// <summary>
        /// Фильтры сертификатов пользователя: FilterOid, IssuerFilter (строки), SecretKeyValidity,
        /// NumDaysWarnBeforeCertEnd (целые).
        /// </summary>
        public static async Task<Dictionary<string, object>> GetCertFilters(UserSession user, CancellationToken cancellationToken)
        {
            var settings = await SimpleModelProvider.ResolveModel<CryptoModel>(user.DataSource).GetCryptoSettingsAsync(cancellationToken);
            return new Dictionary<string, object>
            {
                { "FilterOid", settings.FilterOID },
                { "IssuerFilter", settings.Issuer },
                { "SecretKeyValidity", settings.SecretKeyValidity },
                { "NumDaysWarnBeforeCertEnd", settings.NumDaysWarnBeforeCertEnd }
            };
        }

        /// <summary>
        /// The signature check of one item; the record carries what was signed and by whom.
        /// </summary>
        private static async Task<SignatureRecord> CheckAsync(DataForSign item, string objCode, UserSession user, Encoding dbEncoding, UploadServiceWrapper wrapper,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(item.Signature))
            {
                throw new SignatureCheckException("Документ не подписан");
            }

            var signature = SignatureCheck.FromBase64(item.Signature, "подписи");
            if (!string.IsNullOrEmpty(item.SignedInfo))
            {
                // XML: the client signed the canonical SignedInfo that PutHashToSignedInfo gave it; its digest must be
                // that of the stored text, transformed as PrepareDataForShowAndHash transformed it.
                var signedInfo = SignatureCheck.FromBase64(item.Data, "SignedInfo");
                var record = SignatureCheck.VerifyXml(signature, signedInfo, item.Certificate?.BytesB64);
                var stored = (await GetDataForSign(user, item.Link.ToString(), objCode, null, user.GetAdapter<ServiceModuleAdapter>(), cancellationToken))
                    .FirstOrDefault(data => data.Id == item.Id) ?? throw new SignatureCheckException("Подписаны другие данные");
                SignatureCheck.VerifyXmlDigest(signedInfo, Encoding.UTF8.GetBytes(dbEncoding.GetString(Convert.FromBase64String(stored.Data))));
                record.SignedData = Encoding.UTF8.GetString(signedInfo);
                record.SignedInfoType = item.SignedInfoType;
                record.Hash = item.Hash;
                return record;
            }

            if (item.IsOD)
            {
                // A file is checked against its hash in the storage, not against what the client sent.
                var path = item.Url;
                string storageHash = null;
                var fileRecord = await SignatureCheck.VerifyCmsAsync(signature, null, async oid =>
                    Convert.FromHexString(storageHash = (await wrapper.GetFileHashAsync(user, path, oid, cancellationToken)).Item1), item.Certificate?.BytesB64);
                fileRecord.Hash = storageHash;
                return fileRecord;
            }

            var content = SignatureCheck.FromBase64(item.Data, "данных");
            var textRecord = await SignatureCheck.VerifyCmsAsync(signature, content, null, item.Certificate?.BytesB64);
            textRecord.SignedData = dbEncoding.GetString(content);
            return textRecord;
        }
    }
}

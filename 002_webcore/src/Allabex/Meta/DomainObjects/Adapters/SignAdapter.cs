using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Meta.DomainObjects.Adapters.Signature;

namespace Allabex.Meta.DomainObjects.Adapters
{
    /// <summary>
    /// Запись подписей документов (dbo.sign_signature через dbo.sign_signature_save).
    /// </summary>
    public class SignAdapter : IAdapter
    {
        private const string SaveSql =
            "SELECT dbo.sign_signature_save($1::uuid, $2::text, $3::text, $4::text, $5::text, $6::text, $7::text, $8::text, " +
            "$9::timestamp, $10::timestamp, $11::boolean, $12::boolean, $13::boolean, $14::boolean, $15::text, $16::jsonb)";

        /// <summary>
        /// Записывает подпись элемента с параметрами записи (JSON: commitdoc, acceptdoc, ...).
        /// </summary>
        /// <returns>Ссылка записанной подписи.</returns>
        public virtual async Task<int> SaveSignatureAsync(CommandArguments args, SignatureRecord record, string saveParameters,
            CancellationToken cancellationToken = default)
        {
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }

            var sigType = record.SigType ?? new SigTypeField();
            var query = new CommandArguments(args.ConnectionSettings, args.LicensingMode)
            {
                Arguments = new object[]
                {
                    record.Item, record.Signature, record.SignedData, record.SignedInfoType, record.Hash, record.CertSerial,
                    record.CertSubject, record.CertIssuer, record.NotBefore, record.NotAfter, sigType.IsContainer,
                    sigType.CertIncluded, sigType.Timestamped, sigType.Enhanced, record.Level, saveParameters
                }
            };
            return Convert.ToInt32(await DataProvider.ExecuteScalarAsync(query, CommandType.Text, SaveSql, cancellationToken));
        }
    }
}

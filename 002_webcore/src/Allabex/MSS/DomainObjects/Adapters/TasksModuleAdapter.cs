using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainObjects.Abstract.Adapters;
using Allabex.Core.Exceptions;
using Allabex.MSS.DomainObjects.Data;

namespace Allabex.MSS.DomainObjects.Adapters
{
    /// <summary>
    /// Задачи модуля объектов: разбор адреса по классификатору (dbo.address_parse) и значения справочников,
    /// заданные объектам Росреестр Онлайн (dbo.roi_object_dict_value).
    /// </summary>
    public class TasksModuleAdapter : IAdapter
    {
        /// <summary>
        /// Значение справочника <see cref="ParamCode"/>, заданное объекту.
        /// </summary>
        public class ObjectDictValue
        {
            /// <summary>
            /// Ссылка объекта (dbo.roi_object).
            /// </summary>
            public int ObjectLink { get; set; }

            /// <summary>
            /// Код параметра справочника.
            /// </summary>
            public string ParamCode { get; set; }

            /// <summary>
            /// Ссылка значения справочника; null — значение снимается.
            /// </summary>
            public int? ValueLink { get; set; }
        }

        /// <summary>
        /// Разбирает адрес (Arguments[0], одной строкой): одна строка с ОКАТО субъекта, района и населённого пункта,
        /// типами и именами населённого пункта и улицы, домом и квартирой.
        /// </summary>
        public async Task<DataResult> AddressParserAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var address = args.Arguments?.FirstOrDefault() as string;
            var data = await DataProvider.GetDataSetAsync(new CommandArguments(args.ConnectionSettings, args.LicensingMode) { Arguments = new object[] { address } },
                CommandType.Text, "SELECT * FROM dbo.address_parse($1::text)", cancellationToken);
            return new DataResult(data);
        }

        /// <summary>
        /// Задаёт объектам значения справочников (Arguments[0], список <see cref="ObjectDictValue"/>) в одной транзакции.
        /// </summary>
        /// <exception cref="SoftException">Значение не из справочника своего параметра; ничего не сохраняется.</exception>
        public async Task ObjectsDictsSaveAsync(CommandArguments args, CancellationToken cancellationToken = default)
        {
            var values = (args.Arguments?.FirstOrDefault() as IEnumerable<ObjectDictValue>)?.ToList() ?? new List<ObjectDictValue>();
            var dataAccess = DataProvider.ResolveDataAccess(args);
            await using (var connection = await DataProvider.GetOpenConnectionAsync(args, cancellationToken))
            await using (var transaction = await connection.BeginTransactionAsync(cancellationToken))
            {
                foreach (var value in values)
                {
                    var sql = value.ValueLink == null
                        ? "DELETE FROM dbo.roi_object_dict_value WHERE object_link = $1 AND param_code = $2 AND $3::integer IS NULL"
                        : "INSERT INTO dbo.roi_object_dict_value (object_link, param_code, value_link) " +
                          "SELECT $1, v.param_code, v.link FROM dbo.dict_param_value v WHERE v.link = $3 AND v.param_code = $2 " +
                          "ON CONFLICT (object_link, param_code) DO UPDATE SET value_link = EXCLUDED.value_link";
                    await using (var command = dataAccess.CreateCommand(connection, transaction, CommandType.Text, sql,
                                     new object[] { value.ObjectLink, value.ParamCode, value.ValueLink }))
                    {
                        if (await command.ExecuteNonQueryAsync(cancellationToken) == 0 && value.ValueLink != null)
                        {
                            throw new SoftException($"Значение {value.ValueLink} не из справочника {value.ParamCode}.");
                        }
                    }
                }

                await transaction.CommitAsync(cancellationToken);
            }
        }
    }
}

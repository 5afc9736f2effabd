using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.Licensing;

namespace Allabex.Core.DomainModels
{
    /// <summary>
    /// Активация (лицензия) комплекса для источника данных и сведения об активации (dbo.complex_activation,
    /// только чтение).
    /// </summary>
    public class ActivationModel : BaseModel
    {
        /// <summary>
        /// Проверяет лицензию на работу с базой источника в службе лицензирования, в указанном режиме
        /// лицензирования (null — режим приложения). Режим, не требующий проверки, её пропускает.
        /// </summary>
        /// <exception cref="LicenseException">Служба лицензирования не разрешила работу или недоступна.</exception>
        public Task CheckActivationAsync(LicensingMode? licensingMode, CancellationToken cancellationToken)
        {
            return LicenseVerifier.VerifyAsync(new CommandArguments(DataSource.Connection, licensingMode), cancellationToken);
        }

        /// <summary>
        /// Число рабочих мест и данные регистрации комплекса; для комплекса без записи — 0 и null.
        /// </summary>
        public async Task<Tuple<int, string>> GetRegistrationInfoAsync(int complexId, CancellationToken cancellationToken = default)
        {
            var table = await DataProvider.GetDataTableAsync(CreateArguments(complexId), CommandType.Text,
                "SELECT workplace_count, registration_data FROM dbo.complex_activation WHERE complex_id = $1", cancellationToken);
            return table.Rows.Count == 0
                ? Tuple.Create(0, (string)null)
                : Tuple.Create((int)table.Rows[0]["workplace_count"], table.Rows[0]["registration_data"] as string);
        }
    }
}

using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data.Client;
using Allabex.Core.DomainModels.Abstract;

namespace Allabex.Core.DomainModels
{
    /// <summary>
    /// Сведения об активации комплекса (dbo.complex_activation): только чтение.
    /// </summary>
    public class ActivationModel : BaseModel
    {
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

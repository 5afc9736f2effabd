using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.Licensing;

namespace Allabex.Core.DomainModels
{
    /// <summary>
    /// Активация (лицензия) комплекса для источника данных.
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
    }
}

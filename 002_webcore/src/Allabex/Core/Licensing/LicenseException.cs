using System;
using Allabex.Core.Exceptions;

namespace Allabex.Core.Licensing
{
    /// <summary>
    /// Вызов к базе данных отклонён проверкой лицензии.
    /// </summary>
    public class LicenseException : SoftException
    {
        public LicenseException(string message)
            : base(message)
        {
        }

        public LicenseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

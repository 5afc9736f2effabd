using System.Collections.Generic;

namespace Allabex.Meta.DomainObjects
{
    /// <summary>
    /// Задание на пакетное создание пользователей: маска имени, число пользователей на группу,
    /// группы, рабочее место, корреспонденты и требования к паролю.
    /// </summary>
    public class UsersBatchOutcome
    {
        /// <summary>
        /// Группы (ссылка — имя), в каждую из которых создаётся <see cref="CountUsers"/> пользователей;
        /// без групп пользователи создаются вне групп.
        /// </summary>
        public Dictionary<int, string> Groups { get; set; }

        /// <summary>
        /// Рабочее место, которое открывают пользователи.
        /// </summary>
        public int? ArmLink { get; set; }

        /// <summary>
        /// Бюджетные корреспонденты, с которыми работают пользователи.
        /// </summary>
        public List<int> BCorr { get; set; }

        /// <summary>
        /// Число пользователей (на каждую группу).
        /// </summary>
        public int CountUsers { get; set; }

        /// <summary>
        /// Маска имени: текст со счётчиком <see cref="CounterName"/>, или формула, начинающаяся с "=".
        /// </summary>
        public string MaskName { get; set; }

        /// <summary>
        /// Длина пароля.
        /// </summary>
        public int PasswordLength { get; set; }

        /// <summary>
        /// В пароле есть заглавные буквы.
        /// </summary>
        public bool PasswordUpper { get; set; }

        /// <summary>
        /// В пароле есть цифры.
        /// </summary>
        public bool PasswordNumber { get; set; }

        /// <summary>
        /// Метка счётчика в маске имени, например "{counter}".
        /// </summary>
        public string CounterName { get; set; }
    }
}

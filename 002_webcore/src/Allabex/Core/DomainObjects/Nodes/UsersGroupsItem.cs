using System.Data;
using Newtonsoft.Json;

namespace Allabex.Core.DomainObjects.Nodes
{
    /// <summary>
    /// Узел дерева пользователей и групп: группа или пользователь.
    /// </summary>
    public class UsersGroupsItem : INavigationItem
    {
        /// <summary>
        /// Вид узла: группа.
        /// </summary>
        public const string GROUP = "GROUP";

        /// <summary>
        /// Вид узла: пользователь.
        /// </summary>
        public const string USER = "USER";

        /// <summary>
        /// Идентификатор узла в дереве: ссылка группы, а у пользователя — "ссылка группы_ссылка
        /// пользователя" (пользователь может стоять в нескольких группах).
        /// </summary>
        public string NodeId { get; set; }

        public string Name { get; set; }

        public string Image { get; set; }

        /// <summary>
        /// Код узла: вид узла (<see cref="GROUP"/> или <see cref="USER"/>).
        /// </summary>
        public string Code => Type;

        public bool? Checked { get; set; }

        /// <summary>
        /// Уникальный идентификатор пользователя или группы.
        /// </summary>
        public string UID { get; set; }

        /// <summary>
        /// Имя по умолчанию (логин или имя группы).
        /// </summary>
        public string DefaultName { get; set; }

        public string Note { get; set; }

        /// <summary>
        /// Вид узла: <see cref="GROUP"/> или <see cref="USER"/>.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Ссылка на пользователя или группу в справочнике пользователей.
        /// </summary>
        public string Link_Su { get; set; }

        /// <summary>
        /// Число пользователей группы; у пользователя — null.
        /// </summary>
        public int? UsersCount { get; set; }

        /// <summary>
        /// Строка, из которой построен узел.
        /// </summary>
        [JsonIgnore]
        public DataRow DataRow { get; set; }
    }
}

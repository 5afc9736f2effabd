using System;
using System.Collections.Generic;
using Allabex.Core.Data;

namespace Allabex.Core.DomainObjects.Settings
{
    /// <summary>
    /// Пользователи и группы: идентификатор — (вид: U пользователь, G группа, S система; имя).
    /// </summary>
    public class UsersListOutcome : IOutcome
    {
        public Dictionary<int, Tuple<string, string>> Items { get; set; } = new Dictionary<int, Tuple<string, string>>();
    }
}

/*
 * Validates and submits a request to create a batch of users from a name mask. LoadOutcome hands
 * an authorized client a blank outcome and identifier. Save copies the client's DTO into a
 * UsersBatchOutcome, checks the mask and passes the outcome to UsersBatchAdapter.SaveChangesAsync.
 * A mask is either a formula that starts with "=" or a plain name free of the characters in
 * m_wrongChars. It must contain {counter} whenever more than one user would result. Failed checks
 * are raised as SoftException carrying a message for the user.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;
using Allabex.Core.Exceptions;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.DomainObjects.Adapters;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Linq;
using Allabex.Core.Data;
using Allabex;
using Allabex.Core;
using Allabex.Core.DomainObjects;

namespace web_core.Controllers
{
    public class UsersBatchController : BaseController<UsersBatchController, UsersBatchAdapter>
    {
        private const string tagCounter = "counter";
        private const string tagSubstring = "substr";

        public UsersBatchController(UsersBatchAdapter outcomeAdapter, ILogger<BaseController<UsersBatchController, UsersBatchAdapter>> logger, IUserSessionStorage userSessionStorage)
            : base(outcomeAdapter, logger, userSessionStorage)
        {
        }

        public object LoadOutcome()
        {
            // Sessions that are not authorized receive null instead of the empty templates.
            if (!this.UserSession.IsAuthorized)
            {
                return null;
            }

            return new { outcome = new UsersBatchOutcome(), identifier = new UsersBatchIdentifier() };
        }

        /// <summary>
        /// These characters are rejected in plain masks only, since formula masks skip this check.
        /// Braces are not in the list, so the {counter} placeholder passes.
        /// </summary>
        private static readonly char[] m_wrongChars =
        {
            '<', '>', '?', '|', '#', '[', ']', '(', ')', '.', ',', '\'', '/', '|', '~', ':', ';', '*', '&', '^', '%', '$', '@', '-', '+', '№', '"', ' '
        };

        /// <summary>
        /// Request body for Save; its public fields are copied one-to-one into UsersBatchOutcome.
        /// </summary>
        public class SaveUsersBatchDto
        {
            public string maskName;
            public int countUsers;
            public Dictionary<int, string> groups;
            public List<int> bcorr;
            public int? armLink;
            public int passwordLength;
            public bool passwordNumber;
            public bool passwordUpper;
        }

        public async Task<object> Save(SaveUsersBatchDto saveData, CancellationToken cancellationToken)
        {
            // Surrounding whitespace is trimmed, so a mask made only of spaces becomes empty and
            // is then rejected as missing.
            if (saveData.maskName != null)
            {
                saveData.maskName = saveData.maskName.Trim();
            }
            // CounterName is fixed to the same {counter} placeholder that the mask check below
            // looks for.
            var outcome = new UsersBatchOutcome
                          {
                              Groups = saveData.groups,
                              ArmLink = saveData.armLink,
                              BCorr = saveData.bcorr,
                              CountUsers = saveData.countUsers,
                              MaskName = saveData.maskName,
                              PasswordLength = saveData.passwordLength,
                              PasswordUpper = saveData.passwordUpper,
                              PasswordNumber = saveData.passwordNumber,
                              CounterName = "{counter}"
                          };

            var maskName = outcome.MaskName;
            if (string.IsNullOrEmpty(maskName))
            {
                throw new SoftException("#msg#Введите маску имени");
            }

            if (maskName.Contains("="))
            {
                // The second test counts "=" by length difference: "=a=b" has length 4, or 2
                // without "=", so 2 > 1 and the mask is rejected.
                if (!maskName.StartsWith("=") || maskName.Length - maskName.Replace("=", "").Length > 1)
                {
                    throw new SoftException("#msg#Символ '=', определяющий формулу расчёта, должен быть строго в начале строки и нигде более.");
                }
            }
            else
            {
                if (maskName.LastIndexOfAny(m_wrongChars) != -1)
                {
                    throw new SoftException("#msg#Недопустимый символ в маске имени пользователя");
                }
            }

            // The total is countUsers times the number of groups when groups are given: 5 users
            // with 3 groups gives 15.
            var count = outcome.CountUsers;
            var groups = outcome.Groups;
            if (groups != null && groups.Count > 0)
            {
                count *= outcome.Groups.Count;
            }

            // A static name is allowed when the total is 0 or 1; this rule applies to formula
            // masks as well as plain ones.
            if (!maskName.Contains("{counter}") && count > 1)
            {
                throw new SoftException("#msg#Будет создано несколько пользователей, а в маске имён обнаружено только статичное имя. Необходимо добавить в конец маски счётчик {counter}.");
            }

            var args = CreateCommandArguments(outcome);
            return await OutcomeAdapter.SaveChangesAsync(args, cancellationToken);
        }
    }
}

/*
 * Runs password operations for a user session, chosen by a numeric mode: check whether a change is
 * required, change the password, check the right to change, or reset the change-required flag. The
 * short overloads pass empty strings for the missing login and passwords. The full overload uses
 * the data adapter or the external authorization service depending on the session's authorization
 * type.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core;
using Allabex.Core.Configuration;
using Allabex.Core.Data;
using Allabex.Core.DomainModels;
using Allabex.Core.DomainObjects.Adapters;
using Allabex.Core.Exceptions;
using Allabex.LoginAttemptFilter.Services;
using Allabex.Webservice.Lib;
using Microsoft.Extensions.Logging;


namespace web_core.Models
{
    /// <summary>
    /// Менеджер работы с паролями
    /// </summary>
    public static class PasswordManager
    {
        #region Publics

        public static async Task<QueryResult> PasswordNastrValueByMode(ILoginAttemptManager loginAttemptManager, string addr, UserSession user, int mode, ILogger logger, CancellationToken cancellationToken = default)
        {
            return await PasswordNastrValueByMode(loginAttemptManager, addr, user, mode, string.Empty, string.Empty, logger, cancellationToken);
        }

        public static async Task<QueryResult> PasswordNastrValueByMode(ILoginAttemptManager loginAttemptManager, string addr, UserSession user, int mode, string oldPass, string newPass,
            ILogger logger, CancellationToken cancellationToken = default)
        {
            return await PasswordNastrValueByMode(loginAttemptManager, addr, user, mode, string.Empty, oldPass, newPass, logger, cancellationToken);
        }

        public static async Task<QueryResult> CheckNeedChangeAsync(UserSession userSession, string login, CancellationToken cancellationToken)
        {
            var adapter = userSession.GetAdapter<UserPasswordAdapter>();
            var args = new CommandArguments(userSession.DataSource) {LicensingMode = LicensingMode.None};

            return await adapter.CheckNeedChangeAsync(args, login, cancellationToken);
        }

        public static async Task<QueryResult> PasswordNastrValueByMode(ILoginAttemptManager loginAttemptManager, string addr, UserSession user, int mode, string login, string oldPass, string newPass,
            ILogger logger, CancellationToken cancellationToken = default)
        {
            var adapter = user.GetAdapter<UserPasswordAdapter>();
            // The Keycloak check comes before the switch, so every mode, even the read-only check
            // of mode 1, throws for such sessions.
            if (user.AuthorizationType == AuthorizationType.Keycloak)
                throw new SoftException("#msg#Смена пароля недоступна.");

            var args = new CommandArguments(user.DataSource) {LicensingMode = LicensingMode.None};
            switch (mode)
            {
                case 1:
                    // Mode 1 checks the login as given, which is empty when called through the
                    // shorter overloads.
                    return await CheckNeedChangeAsync(user, login, cancellationToken);
                
                case 2:
                    // UserPassword is tested before WcfSso, so a session flagged with both changes
                    // the password through the adapter.
                    if (user.AuthorizationType.HasFlag(AuthorizationType.UserPassword))
                    {
                        if (string.IsNullOrEmpty(login))
                            login = user.Name;
                        
                        var queryResult = await adapter.ChangePasswordAsync(args, login, oldPass, newPass, cancellationToken);
                        // Result 0 counts as success; only then are the session's stored
                        // credentials replaced with the new password.
                        if (queryResult.Result == 0)
                            await user.SetCredentials(newPass, logger);

                        return queryResult;
                    }
                    else if (user.AuthorizationType.HasFlag(AuthorizationType.WcfSso))
                    {
                        if (string.IsNullOrEmpty(login))
                            login = user.AuthSvcName;

                        AuthorizationServiceHelper.ChangePasswordOnAuthorize(login,
                            oldPass, newPass,
                            CustomSettings<SystemSettings, PlatformConfigSection>.Config.Server,
                            CustomSettings<SystemSettings, PlatformConfigSection>.Config.DataBase);

                        // A constant result of 1 is returned once the service call returns without
                        // throwing; unlike the adapter path, the session credentials are not
                        // updated.
                        return new QueryResult(1);
                    }

                    // Sessions with neither flag leave the switch and get the default null result.
                    break;


                case 3:
                {
                    if (user.AuthorizationType.HasFlag(AuthorizationType.Certificate))
                        throw new SoftException("#msg#Смена пароля недоступна при авторизации сертификатом.");

                    QueryResult result;
                    // SSO sessions verify the stored password with the authorization service,
                    // passing the caller address and the login attempt manager; other sessions ask
                    // the adapter whether a change is allowed.
                    if (user.AuthorizationType.HasFlag(AuthorizationType.WcfSso))
                        result = await AuthorizationServiceHelper.CheckPasswordOnAuthorizeAsync(loginAttemptManager, user.AuthSvcName, user.Password, addr, cancellationToken);
                    else
                        result = await adapter.CheckRightToChangeAsync(args, cancellationToken);

                    return result;
                }
                
                case 6:
                    return await adapter.ResetNeedChangeAsync(args, cancellationToken);
            }

            // Modes other than 1, 2, 3 and 6 return null, so callers must handle a missing result.
            return default;
        }
        #endregion
    }
}

using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core;
using Allabex.Core.Configuration;
using Allabex.Core.DomainModels;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.Exceptions;
using Allabex.Meta.Service.ListCache.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace web_core
{
    /// <summary>
    /// Завершение входа пользователя в комплекс и проверка адреса клиента.
    /// </summary>
    public static class LoginManager
    {
        /// <summary>
        /// Настройка (SystemSettings:Settings) со списком адресов, с которых доступен конфигуратор.
        /// </summary>
        private const string ALLOWED_IP_SETTING = "AdminCPAllowedIP";

        /// <summary>
        /// Адрес клиента запроса (после обработки заголовков прокси), или null, если он неизвестен.
        /// </summary>
        /// <param name="context">Запрос.</param>
        /// <param name="mapToIPv4">Адрес IPv4, принятый через двойной стек (::ffff:a.b.c.d), вернуть в виде IPv4.</param>
        public static string GetRemoteIP(HttpContext context, bool mapToIPv4)
        {
            var address = context?.Connection.RemoteIpAddress;
            if (address == null)
            {
                return null;
            }

            if (mapToIPv4 && address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }

            return address.ToString();
        }

        /// <summary>
        /// Разрешён ли доступ к конфигуратору с адреса клиента запроса. Адреса самой машины разрешены
        /// всегда; остальные — если настройка AdminCPAllowedIP пуста или называет адрес или его сеть
        /// (адреса и сети вида адрес/длина префикса через запятую или точку с запятой). Отказ пишется в журнал.
        /// </summary>
        /// <param name="context">Запрос.</param>
        /// <param name="mapToIPv4">Сравнивать адрес IPv4, принятый через двойной стек, в виде IPv4.</param>
        /// <param name="logger">Журнал.</param>
        public static bool AllowIP(HttpContext context, bool mapToIPv4, ILogger logger)
        {
            var ip = GetRemoteIP(context, mapToIPv4);
            IPAddress.TryParse(ip, out var address);
            if (address != null && IPAddress.IsLoopback(address))
            {
                return true;
            }

            var allowed = CustomSettings.Config?.Settings[ALLOWED_IP_SETTING];
            if (string.IsNullOrWhiteSpace(allowed))
            {
                return true;
            }

            var entries = allowed.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (address != null && entries.Any(entry => IsInNetwork(address, entry)))
            {
                return true;
            }

            logger?.LogWarning("Доступ с адреса {RemoteIP} не разрешён настройкой {Setting}", ip, ALLOWED_IP_SETTING);
            return false;
        }

        /// <summary>
        /// Завершает вход пользователя, сессию которого подготовил <see cref="UserSession.InitConnectionSetting"/>:
        /// проверяет лицензию на работу с базой, загружает комплекс и права пользователя в нём,
        /// делает сессию авторизованной и сохраняет её.
        /// </summary>
        /// <param name="userSession">Сессия с подключением пользователя к базе данных.</param>
        /// <param name="logger">Журнал.</param>
        /// <param name="listCacheModel">Модель кэша списков приложения.</param>
        /// <param name="modelProviderProjectClass">Поставщик модели комплекса.</param>
        /// <param name="modelProviderActivation">Поставщик модели активации (лицензии) комплекса.</param>
        /// <param name="context">Запрос, в котором выполняется вход.</param>
        /// <param name="cancellationToken">Отмена.</param>
        /// <exception cref="SoftException">Сессия не подключена к базе данных или в базе нет комплекса.</exception>
        public static async Task LoginUserSessionAsync(UserSession userSession, ILogger logger, ListCacheModel listCacheModel,
            ModelProvider<ProjectClassModel> modelProviderProjectClass, ModelProvider<ActivationModel> modelProviderActivation,
            HttpContext context, CancellationToken cancellationToken)
        {
            var dataSource = userSession.DataSource;
            if (dataSource?.Connection == null)
            {
                throw new SoftException("Сессия пользователя не подключена к базе данных.");
            }

            await modelProviderActivation.ResolveModel(dataSource).CheckActivationAsync(userSession.CurrentLicensingMode, cancellationToken);

            var user = await modelProviderProjectClass.ResolveModel(dataSource).LoadUserAsync(cancellationToken);
            userSession.Id = user.UserId;
            userSession.IsAdmin = user.IsAdmin;
            userSession.IsGeneralAdmin = user.IsGeneralAdmin;
            dataSource.Connection.UserIsSysAdmin = user.IsSysAdmin;
            userSession.ProjectClass = new UserSession.ProjectClassInfo { ComplexId = user.ComplexId, Name = user.ComplexName };
            userSession.DBVersion = user.DBVersion;
            userSession.WBVersion = ApplicationContext.Current?.FileVersion;

            userSession.Authorized = true;
            await userSession.Save();

            logger?.LogInformation("Пользователь {UserName} вошёл в комплекс {ComplexName} с адреса {RemoteIP}",
                userSession.Name, user.ComplexName, GetRemoteIP(context, true));
        }

        /// <summary>
        /// Входит ли адрес в сеть "адрес/длина префикса" или совпадает ли с адресом без длины префикса.
        /// </summary>
        private static bool IsInNetwork(IPAddress address, string entry)
        {
            var network = entry.Contains('/') ? entry : entry + (address.AddressFamily == AddressFamily.InterNetworkV6 ? "/128" : "/32");
            return IPNetwork.TryParse(network, out var parsed) && parsed.Contains(address);
        }
    }
}

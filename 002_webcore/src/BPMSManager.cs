namespace web_core
{
    using System.Data;
    using System.Threading.Tasks;
    using Allabex.Core.Collections;
    using Allabex.Core.Data;
    using Allabex.Core.DomainObjects.BPMS;
    using Allabex.Meta.DomainObjects;
    using Allabex.Meta.DomainObjects.Adapters;
    using Allabex.Meta.DomainObjects.Adapters.BPMS;
    using Allabex.Meta.DomainObjects.BPMS;
    using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
    using Allabex.WCF;
    using System.Collections.Generic;
    using Allabex.Core.DomainObjects.Abstract.Adapters;
    using System.Threading;

    /// <summary>
    /// Класс, обеспечивающий получения информации для дерева БПМС и по списку ожидания
    /// </summary>
    public class BPMSManager
    {
        #region Fields
        /// <summary>
        /// Шаблон названия узла с элементами
        /// </summary>
        private const string NODE_WITH_ITEMS_PATTERN = "{0}&nbsp<font style=\"color:blue;\">({1})</font></b>";

        private const string NODE_WITH_ITEMS_UNIQUE_STRING = "&nbsp<font style=\"color:blue;\">";
        #endregion

        #region Fields
        /// <summary>
        /// Пользователь.
        /// </summary>
        private readonly UserSession m_user;

        /// <summary>
        /// Адаптер предоставляющий доступ к узлам БПМС.
        /// </summary>
        private readonly BPMSTreeAdapter m_bpmsTreeAdapter;

        /// <summary>
        /// Адаптер предоставляющий доступ к элементам биизнес-процесса.
        /// </summary>
        private readonly BPMSAdapter m_bpmsAdapter;
        #endregion

        #region Constructors
        /// <summary>
        /// Конструктор для получения информации для дерева БПМС и мониторинга
        /// </summary>
        /// <param name="user">Текущий пользователь.</param>
        /// <param name="bpmsTreeAdapter">Адаптер для получения информации для дерева БПМС и мониторинга.</param>
        public BPMSManager(UserSession user, BPMSTreeAdapter bpmsTreeAdapter)
        {
            // This constructor leaves m_bpmsAdapter null. Use it only for the tree, use-count and
            // monitor methods.
            m_user = user;
            m_bpmsTreeAdapter = bpmsTreeAdapter;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Конструктор для получения списка ожидания.
        /// </summary>
        /// <param name="user">Текущий пользователь.</param>
        /// <param name="bpmsAdapter">Адаптер для получения списка ожидания.</param>
        public BPMSManager(UserSession user, BPMSAdapter bpmsAdapter)
        {
            // This constructor leaves m_bpmsTreeAdapter null. Use it only for the waiting-list and
            // dictionary methods.
            m_user = user;
            m_bpmsAdapter = bpmsAdapter;
        }
        #endregion

        #region Adapters


        /// <summary>
        /// Получить экземпляр адаптера указанного типа.
        /// </summary>
        /// <typeparam name="TAdapter">Тип адаптера.</typeparam>
        /// <returns>
        /// Адаптер указанного типа.
        /// </returns>
        /// <exception cref="System.InvalidOperationException">Не удалось получить перечень адаптеров для пользовательской сессии.</exception>
        /// <exception cref="System.ArgumentException">Не удалось получить (или создать) требуемый адаптер из пользовательской сессии</exception>
        private TAdapter GetAdapter<TAdapter>() where TAdapter : IAdapter
        {
            // Adapters come from the user session, not from the adapters passed to the
            // constructors.
            return m_user.GetAdapter<TAdapter>();
        }
        #endregion

        /// <summary>
        /// Получение кол-ва открытых узлов в БПМС.
        /// </summary>
        public async Task<int> GetBPMSUseAsync(CancellationToken cancellationToken = default)
        {
            var commandArguments = new CommandArguments(m_user.DataSource);

            var outcome = await m_bpmsTreeAdapter.GetBPMSUseAsync(commandArguments, cancellationToken);

            return outcome.Result;
        }

        /// <summary>
        /// Получение DataTable для дерева БПМС.
        /// </summary>
        public async Task<DataTable> GetTreeDataTableAsync(CancellationToken cancellationToken = default)
        {
            var commandArguments = new CommandArguments(m_user.DataSource);
            // El-5123
            commandArguments.DisableLicensing();

            // The tree query takes a single argument, which is left null.
            commandArguments.Arguments = new object[1];

            var result = await m_bpmsTreeAdapter.GetTreeDataSetAsync(commandArguments, cancellationToken);

            // Only the first table of the result is returned.
            return result.Data.Tables[0];
        }

        /// <summary>
        /// Обновление дерева БПМС и мониторинг изменений биизнес-процесса.
        /// </summary>
        /// <param name="maxLink">Максимальная ссылка, полученная при предыдущем мониторинге.</param>
        /// <returns>Результат мониторинга и данные дерева.</returns>
        public async Task<object> RefreshAsync(string maxLink, CancellationToken cancellationToken = default)
        {
            // The tree is loaded first so that the monitor can copy changed rows into it before
            // both are returned.
            var treeDT = await GetTreeDataTableAsync(cancellationToken);

            return await MonitorAsync(maxLink, null, treeDT, cancellationToken);
        }

        /// <summary>
        /// Мониторинг изменений биизнес-процесса
        /// </summary>
        public async Task<object> MonitorAsync(string maxLink, string nodeLink, string strData, CancellationToken cancellationToken = default)
        {
            // The name treeDT picks the DataTable overload. Without it, a bare null would not tell
            // the string and DataTable signatures apart. No table is passed, so the result's data
            // is null.
            return await MonitorAsync(maxLink, nodeLink, treeDT: null, cancellationToken);
        }

        /// <summary>
        /// Мониторинг изменений биизнес-процесса
        /// </summary>
        private async Task<object> MonitorAsync(string maxLink, string nodeLink, DataTable treeDT = null, CancellationToken cancellationToken = default)
        {
            // An empty or null maxLink starts monitoring from 0. Any other value must parse as a
            // long, or this throws before any call is made.
            var commandArguments = new CommandArguments(m_user.DataSource)
            {
                Arguments = new object[]
                {
                    string.IsNullOrEmpty(maxLink) ? 0 : long.Parse(maxLink),
                    nodeLink,
                    "PTZ",
                    null
                }
            };

            var bpmsMonitorResult = await m_bpmsTreeAdapter.BpmsMonitorAsync(commandArguments, cancellationToken);

            // The server's new maximum is returned, and the caller sends it back next time to get
            // only later changes.
            maxLink = bpmsMonitorResult.MaxLink.ToString();

            // El-3021, обновить дерево локально
            if (bpmsMonitorResult.DataSetNavigator != null)
            {
                // Changed rows are copied into the caller's table, so the returned data already
                // includes them.
                m_bpmsTreeAdapter.CopyRows(bpmsMonitorResult.DataSetNavigator.Tables[0], treeDT);
            }

            // The result has the properties result, data and maxLink. Renaming any of them changes
            // the shape seen by the client.
            return new
            {
                result = bpmsMonitorResult.DataSetMonitor,
                data = treeDT,
                maxLink
            };
        }

        /// <summary>
        /// Получить данные словаря для диалогового окна выбора.
        /// </summary>
        /// <param name="user">Пользователь.</param>
        /// <param name="objectCode">Код словаря.</param>
        /// <param name="values">Строки со значениями фильтра в текстовом представлении.</param>
        /// <param name="values2">Строки со статусами значений фильтра.</param>
        /// <returns>Результат загрузки словаря.</returns>
        public async Task<DocumentListOutcome> GetChangeExecuterDictionaryDataAsync(UserSession user, string objectCode, List<string[]> values, List<string[]> values2, CancellationToken cancellationToken)
        {
            // With status rows, the change-executor query is run through the BPMS adapter, which
            // only the waiting-list constructor sets.
            if (values2 != null)
            {
                var bpmsGuids = new BPMSGuids
                {
                    Values = values,
                    ValuesStatus = values2
                };

                var commandArguments = new CommandArguments(user.DataSource)
                {
                    Arguments =
                        new object[]
                            {
                                bpmsGuids,
                                objectCode
                            }
                };

                return await DomainProxy.ExecuteAsync<DocumentListOutcome>(m_bpmsAdapter.GetChangeExecutorDictionaryDataAsync, commandArguments, cancellationToken);
            }
            else
                return await GetServiceDictionaryDataAsync(objectCode, null, null, new SerializableStringDictionary(), null, values, cancellationToken);
        }

        /// <summary>
        /// Получить данные для словаря сервисов.
        /// </summary>
        /// <param name="objectCode">Код словаря.</param>
        /// <param name="spName">Название пользовательской процедуры к примеру: PKG_REPORT.VAR_SERV_SPEC_LOAD_SP_910239</param>
        /// <param name="spParams">Коллекция с дополнительными параметрами: СyclePointId=971492</param>
        /// <param name="objectParameters">Аргументы словаря.</param>
        /// <param name="links">Ссылки на предыдущие словари.</param>
        /// <param name="values">Набор значений по которым отбираются записи в словаре.</param>
        /// <returns>Результат загрузки словаря.</returns>
        public async Task<DocumentListOutcome> GetServiceDictionaryDataAsync(string objectCode, string spName, SerializableStringDictionary spParams, SerializableStringDictionary objectParameters, List<string> links, List<string[]> values, CancellationToken cancellationToken)
        {
            // FilterData = {...} sets properties on the FilterData the identifier already holds;
            // it does not create a new one.
            var identifier = new DictionaryIdentifier
            {
                ObjectCode = objectCode,
                ObjectParameters = objectParameters,
                Links = links,
                FilterData = { SPName = spName, SPInputParams = spParams },
                Values = values
            };

            // A custom procedure is adjusted for the session only when a procedure name was given.
            if (!string.IsNullOrEmpty(identifier.FilterData.SPName))
            {
                DictHelper.AdjustCustomServProc(identifier, this.m_user);
            }


            var loadCommandArguments = new CommandArguments(this.m_user.DataSource);
            return await GetAdapter<DictionaryAdapter>().LoadOutcomeAsync(loadCommandArguments, identifier, cancellationToken);
        }
    }
}

/*
 * Lists and removes mail messages for one data source through SqlAdminMailListAdapter. Each call
 * builds fresh command arguments and blocks on the adapter's async method with
 * GetAwaiter().GetResult(). Callers therefore wait synchronously, and adapter exceptions arrive
 * unwrapped rather than as AggregateException.
 */
using System.Collections.Generic;
using Allabex.Core.Data;
using Allabex.Core.DomainObjects.Adapters.MailManager;
using Allabex.Core.DomainObjects.MailManager;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;
namespace web_core.DbList
{
    public class DbMailListManager
    {
        private readonly SqlAdminMailListAdapter m_adapter;
        private readonly DataSource m_dataSource;

        public DbMailListManager(DataSource dataSource, SqlAdminMailListAdapter sqlAdminMailListAdapter)
        {
            m_dataSource = dataSource;
            m_adapter = sqlAdminMailListAdapter;
        }

        public System.Collections.Generic.List<MailData> LoadMessageList()
        {
            var commandParams = new CommandArguments(m_dataSource);
            var mailList = m_adapter.LoadOutcomeAsync(commandParams, null).GetAwaiter().GetResult();

            return mailList.Messages;
        }

        public object MarkMessagesToDelete(List<MailData> messages)
        {
            return RemoveMail(messages, true);
        }

		public object DeleteMessages(List<MailData> messages)
        {
            return RemoveMail(messages, false);
        }

        /// <summary>
        /// MarkMessagesToDelete passes true and DeleteMessages passes false; both share this path
        /// and differ only in the markDel flag that reaches the adapter.
        /// </summary>
        private object RemoveMail(List<MailData> messages, bool markDel)
        {
            var commandParams = new CommandArguments(m_dataSource);
            
            return m_adapter.RemoveMailAsync(commandParams, messages, markDel).GetAwaiter().GetResult();
        }
	}
}

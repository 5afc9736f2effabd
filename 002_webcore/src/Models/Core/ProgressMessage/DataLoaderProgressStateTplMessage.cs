/*
 * Builds the progress display array from a batch-load event: task id, percent, message, total rows
 * and loaded rows. When a total is known, it replaces the event's percentage and message with ones
 * computed from the row counts.
 */
using System;
using Allabex.Meta.DomainModels;
using Allabex.Meta.DomainModels.BatchLoad;
using Allabex.Meta.DomainObjects;

namespace web_core.Models.Core.ProgressMessage
{
    public class DataLoaderProgressStateTplMessage : IBuilderMessage
    {
        readonly PushProgressChangedEventArgs m_args;
        readonly DataLoaderProgressStateTPL<DocumentListOutcome> m_DataLoaderProgressStateTPL;
        public DataLoaderProgressStateTplMessage(PushProgressChangedEventArgs args)
        {
            m_args = args;
            // UserState must be an object array whose first item is the loader state; the casts
            // throw otherwise.
            m_DataLoaderProgressStateTPL = (DataLoaderProgressStateTPL<DocumentListOutcome>)((object[])args.UserState)[0];
        }
        public object[] ProcessMessage()
        {
            var message = m_DataLoaderProgressStateTPL.Message;
            var allRows = m_DataLoaderProgressStateTPL.AllRowsCount;
            var rows = m_DataLoaderProgressStateTPL.RowsCount;
            var percent = m_args.ProgressPercentage;

            if (allRows > 0)
            {
                // The ratio gives the percent; the message shows the loaded and total rows. For
                // example, 25 of 200 rows gives 0.125.
                var rowsRatio = (double)rows / allRows;
                // Math.Round rounds half to even here, so 12.5 becomes 12, not 13.
                percent = Convert.ToInt32(Math.Round(rowsRatio * 100, 0));
                message = String.Format(LocalizableResources.Загружено_записей___0__1_, rows, allRows);
            }
            return new object[] { m_args.TaskID, percent, message, allRows, rows };
        }
    }
}

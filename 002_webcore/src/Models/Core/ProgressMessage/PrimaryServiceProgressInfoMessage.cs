/*
 * Turns an upload progress event carrying a PrimaryServiceProgressInfo into a parameter array for
 * the progress display. The info's Action picks the layout: each filled array holds the event's
 * task id, then a value slot, then a text slot. FabricMessage creates this builder for such events
 * and returns its array from GetMessageParamsObjects.
 */
using System;
using System.IO;
using Allabex.Meta.DomainModels;
using Allabex.WCF.UploadService.Client;

namespace web_core.Models.Core.ProgressMessage
{
    public class PrimaryServiceProgressInfoMessage : IBuilderMessage
    {
        readonly PushProgressChangedEventArgs m_args;
        readonly PrimaryServiceProgressInfo m_primaryServiceProgressInfo;
        public PrimaryServiceProgressInfoMessage(PushProgressChangedEventArgs args)
        {
            m_args = args;
            // Direct cast with no check: UserState must be a PrimaryServiceProgressInfo, which
            // FabricMessage tests before choosing this class.
            m_primaryServiceProgressInfo = (PrimaryServiceProgressInfo)args.UserState;
        }
        public object[] ProcessMessage()
        {
            Object[] result = null;
            switch (m_primaryServiceProgressInfo.Action)
            {

                // Speed puts the info's Speed value in the value slot with a fixed label.
                case (PrimaryServiceProgressInfo.Actions.Speed):
                    result = new Object[]
                        {
                            m_args.TaskID,
                            m_primaryServiceProgressInfo.Speed,
                            "Скорость"
                        };
                    break;
                // The two save stages have no number to report, so the value slot holds an empty
                // string and only the text changes.
                case (PrimaryServiceProgressInfo.Actions.UploadSaveProcessing):

                    result = new Object[]
                        {
                            m_args.TaskID,
                            "",
                            "Сохранение изменений"
                        };
                    break;
                case (PrimaryServiceProgressInfo.Actions.UploadSaveEnd):
                    result = new Object[]
                        {
                            m_args.TaskID,
                            "",
                            "Сохранение заврешено"
                        };
                    break;
                case (PrimaryServiceProgressInfo.Actions.Complete):

                    // Complete reads the file transfer details: Percent 40 and Speed 120 give "40
                    // (120 kb/s)", and Path.GetFileName drops the directory, so "C:\in\a.pdf" with
                    // FileSize 2048 gives "a.pdf (2048 byte)".
                    FileTransferProgressEventArgs progressInfo = m_primaryServiceProgressInfo.CurrentProgress;

                    result = new Object[]
                        {
                            m_args.TaskID,
                            string.Format("{0} ({1} kb/s)", progressInfo.Percent, progressInfo.Speed),
                            string.Format("{0} ({1} byte)", Path.GetFileName(progressInfo.FileName), progressInfo.FileSize)
                        };
                    break;
                case (PrimaryServiceProgressInfo.Actions.UploadFilestreamSave):

                    break;
                case (PrimaryServiceProgressInfo.Actions.UploadFilestreamChange):

                    break;
                case (PrimaryServiceProgressInfo.Actions.UploadFilestreamProcessing):

                    break;
                case (PrimaryServiceProgressInfo.Actions.UploadFilestreamEnd):

                    break;
                // Any other action falls back to the event's own ProgressPercentage with a generic
                // file-loading label.
                default:
                    result = new Object[]
                        {
                            m_args.TaskID,
                            m_args.ProgressPercentage,
                            "Загрузка файла"
                        };
                    break;
            }

            return result;
        }
    }
}

using System;
using Allabex.Meta.DomainModels;

namespace web_core.Models.Core.ProgressMessage
{
    /// <summary>
    /// Picks the builder for a progress event from the runtime type of UserState, then produces its
    /// parameter array.
    /// </summary>
    public class FabricMessage
    {
        readonly IBuilderMessage builder;
        public FabricMessage(PushProgressChangedEventArgs args)
        {
            //реализация процентов с насчетом прогресса загрузки файлов в БД документов
            if (args.UserState is PrimaryServiceProgressInfo)
            {
                builder = new PrimaryServiceProgressInfoMessage(args);
            }
            //трансляция сообщения об INfo событии
            else if (args.UserState is String || (((Object[])args.UserState)[0] is String))
            {
                builder = new DefaultInfoMessage(args);
            }
            //Старый вариант с процентами прогресса загрузки объектов из БД
            else
            {
                builder = new DataLoaderProgressStateTplMessage(args);
            }
        }

        public Object[] GetMessageParamsObjects()
        {
            return builder.ProcessMessage();
        }
    }
}

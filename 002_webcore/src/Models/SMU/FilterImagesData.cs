using System.IO;
using Allabex.SMU.DomainObjects.Smev;

// ReSharper disable once CheckNamespace
namespace web_core.Models.SMU
{
    public static partial class Smev
    {
        /// <summary>
        /// Фильтрация контейнеров с файлами
        /// </summary>
        public static class FilterImagesData
        {
            /// <summary>
            /// Разрешить по коду
            /// </summary>
            /// <param name="code">КодСервиса</param>
            /// <param name="data">МодельОтправки</param>
            public static void Resolve(string code, SmevData data)
            {
                // ReSharper disable once StringLiteralTypo
                switch(code.ToLower())
                {
                    // The service code is lower-cased before this match, so any casing of this
                    // code selects the filter, and every other code leaves the attachments
                    // unchanged.
                    case "kaistogkn":
                        KaisToGkn(data);
                        break;
                }
            }

            private static void KaisToGkn(SmevData data)
            {
                // The extension check is case-sensitive, so ".PDF" files are removed as well; only
                // names ending in lower-case ".pdf" are kept.
                data.ImagesData.RemoveAll(imageData => Path.GetExtension(imageData.FileName) != ".pdf");
            }
        }
    }
}

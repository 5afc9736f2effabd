using System;
using System.Collections.Generic;
using Allabex.Core.Data;
using SkiaSharp;

namespace Allabex.Core.DomainObjects.Desktop
{
    /// <summary>
    /// Рабочий стол: свойства, фоновый рисунок, области и виджеты.
    /// </summary>
    public class DesktopGroupOutcome : IOutcome
    {
        /// <summary>Идентификатор рабочего стола у клиента (фон хранится в файле bg_{Id}.jpg).</summary>
        public string Id { get; set; }

        /// <summary>Ссылка на рабочий стол в базе; "-1" — новый.</summary>
        public string Link { get; set; }

        public string Name { get; set; }

        public DesktopViewMode DesktopViewMode { get; set; }

        /// <summary>Идентификатор пользователя-владельца; null — не назначен.</summary>
        public int? Owner { get; set; }

        /// <summary>Рабочий стол для всех пользователей.</summary>
        public bool IsGlobal { get; set; }

        /// <summary>Соотношение сторон раскладки.</summary>
        public decimal Ratio { get; set; } = 1;

        public DesktopBackgroundMode BackgroundMode { get; set; }

        /// <summary>Фоновый рисунок (JPEG) в base64; пусто — рисунок по умолчанию.</summary>
        public string BackgroundImageBase64 { get; set; }

        /// <summary>Области рабочего стола.</summary>
        public List<DesktopGroupItem> Groups { get; set; } = new List<DesktopGroupItem>();

        public DesktopWidgetPanel WidgetPanel { get; set; } = new DesktopWidgetPanel();

        /// <summary>
        /// Задаёт фоновый рисунок (он сохраняется в JPEG); null убирает рисунок.
        /// </summary>
        public void SetBackgroundImage(SKBitmap image)
        {
            if (image == null)
            {
                BackgroundImageBase64 = null;
                return;
            }

            using (image)
            using (var data = image.Encode(SKEncodedImageFormat.Jpeg, 90))
            {
                BackgroundImageBase64 = Convert.ToBase64String(data.ToArray());
            }
        }
    }
}

namespace Allabex.Core.Configuration
{
    /// <summary>
    /// Показывать ли на экране входа основное изображение (настройка PreviewPrimaryImage).
    /// </summary>
    public enum PreviewPrimaryImage
    {
        False = 0,
        True = 1
    }
}

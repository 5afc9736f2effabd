namespace Allabex.Core.DomainObjects.Presentations
{
    /// <summary>
    /// Страница представления объекта.
    /// </summary>
    public class Page
    {
    }
}

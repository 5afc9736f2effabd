namespace Allabex.Core.DomainObjects.Nodes
{
    /// <summary>
    /// Начертание текста узла навигационного дерева.
    /// </summary>
    public enum NodeFontStyle
    {
        Regular,
        Bold,
        Italic
    }
}

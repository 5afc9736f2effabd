namespace Allabex.Core.DomainObjects.Desktop
{
    /// <summary>
    /// Как фоновый рисунок заполняет рабочий стол (область).
    /// </summary>
    public enum DesktopBackgroundMode
    {
        None,
        Center,
        Stretch,
        Tile
    }
}

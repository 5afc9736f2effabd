namespace Allabex.Core
{
    /// <summary>
    /// Номера проектов платформы. Оба написания MSS/Mss и MSU/Msu используются в разных версиях кода
    /// и обозначают один проект.
    /// </summary>
    public enum ProjectNumbers
    {
        Core = 0,
        Budget = 1,
        Budget30 = 2,
        Svod = 3,
        IDM = 4,
        Mss = 5,
        MSS = Mss,
        Msu = 6,
        MSU = Msu
    }
}

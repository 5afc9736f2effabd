namespace Allabex.LoginAttemptFilter.Interfaces
{
    /// <summary>
    /// Учёт неудачных попыток входа.
    /// </summary>
    public interface ILoginAttemptManager
    {
    }
}

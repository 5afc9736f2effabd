namespace Allabex.LoginAttemptFilter.Services
{
    /// <summary>
    /// Учёт неудачных попыток входа.
    /// </summary>
    public interface ILoginAttemptManager
    {
    }
}

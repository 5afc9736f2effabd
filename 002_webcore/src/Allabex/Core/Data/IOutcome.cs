namespace Allabex.Core.Data
{
    /// <summary>
    /// Результат операции адаптера.
    /// </summary>
    public interface IOutcome
    {
    }
}

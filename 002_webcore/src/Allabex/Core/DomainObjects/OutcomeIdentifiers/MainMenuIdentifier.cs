namespace Allabex.Core.DomainObjects.OutcomeIdentifiers
{
    /// <summary>
    /// Какое главное меню загрузить.
    /// </summary>
    public class MainMenuIdentifier
    {
        /// <param name="menuCode">Код меню (строки main_menu.menu_code), например "smart".</param>
        public MainMenuIdentifier(string menuCode)
        {
            MenuCode = menuCode;
        }

        /// <summary>
        /// Код меню.
        /// </summary>
        public string MenuCode { get; }
    }
}

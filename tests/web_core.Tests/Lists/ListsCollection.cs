using web_core.Tests.Desktops;
using Xunit;

namespace web_core.Tests.Lists
{
    /// <summary>
    /// One program host (with the adapters registered as the running program has them) for the list tests.
    /// </summary>
    [CollectionDefinition(NAME)]
    public class ListsCollection : ICollectionFixture<DeskHost>
    {
        public const string NAME = "lists";
    }
}

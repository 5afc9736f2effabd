using Xunit;

namespace web_core.Tests.Desktops
{
    /// <summary>
    /// The desktop and settings tests share one running program and run one after another (they work as the same
    /// database user on the same upload folder).
    /// </summary>
    [CollectionDefinition(NAME)]
    public class DeskCollection : ICollectionFixture<DeskHost>
    {
        public const string NAME = "desk";
    }
}

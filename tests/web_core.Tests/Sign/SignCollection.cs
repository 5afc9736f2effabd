using Xunit;

namespace web_core.Tests.Sign
{
    /// <summary>
    /// The signing tests share one running program.
    /// </summary>
    [CollectionDefinition(NAME)]
    public class SignCollection : ICollectionFixture<SignHost>
    {
        public const string NAME = "Sign";
    }
}

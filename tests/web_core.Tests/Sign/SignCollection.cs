using Xunit;

namespace web_core.Tests.Sign
{
    /// <summary>
    /// The signing tests share one host: the program keeps its adapter factory in a static, so two hosts of one
    /// area must not come and go under each other.
    /// </summary>
    [CollectionDefinition(NAME)]
    public class SignCollection : ICollectionFixture<SignHost>
    {
        public const string NAME = "Sign";
    }
}

namespace Allabex.Session
{
    // Models/NoSqlSessionStorage.cs imports this platform namespace but calls nothing from it, so
    // no type is declared here: the declaration only makes the namespace exist.
}

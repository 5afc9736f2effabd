// Stand-in for the namespace CacheManager.Core.Internal of the CacheManager.Core library (which no registry
// serves). Controllers/UsersGroupsController.cs imports it but calls nothing from it, so it declares no types.
namespace CacheManager.Core.Internal
{
}

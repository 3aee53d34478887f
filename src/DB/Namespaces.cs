// Namespaces that using lines name but from which nothing is used yet.

namespace GALREVAN.Identity.DB.Repository
{
    internal static class DbRepositoryNamespace { }
}

namespace GALREVAN.Identity.DB.Models
{
    internal static class DbModelsNamespace { }
}

namespace GALREVAN.Identity.DB.EntityFramework
{
    internal static class DbEntityFrameworkNamespace { }
}

namespace GALREVAN.Identity.Entities.Repositories
{
    internal static class EntitiesRepositoriesNamespace { }
}

namespace GALREVAN.Identity.Entities.Abstractions
{
    internal static class EntitiesAbstractionsNamespace { }
}

// Namespaces that using lines name but from which nothing is used yet.

namespace GALREVAN.Identity.Constants
{
    internal static class IdentityConstantsNamespace { }
}

namespace GALREVAN.Identity.Constants.Models
{
    internal static class IdentityConstantsModelsNamespace { }
}

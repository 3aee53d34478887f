// Namespaces that using lines name but from which nothing is used yet.

namespace GALREVAN.Identity.Models.UserModels.UserInfo
{
    internal static class UserInfoNamespace { }
}

namespace GALREVAN.Identity.Models.Constants
{
    internal static class ModelsConstantsNamespace { }
}

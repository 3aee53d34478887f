// Business-layer namespaces that using lines name but from which nothing is used yet.

namespace GALREVAN.Identity.Business.Configs
{
    internal static class BusinessConfigsNamespace { }
}

namespace GALREVAN.Identity.Business.Interceptors
{
    internal static class BusinessInterceptorsNamespace { }
}

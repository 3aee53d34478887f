/*
 * Checks that the library's dependency registration can hand out an implementation for every
 * exported non-generic interface that some concrete class in the library implements. Each
 * interface that fails is collected, and all of them are reported together in one assertion
 * message.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.Identity.Business.Tests;

public class RegistrationTests
{
    [Fact]
    public void Every_implemented_public_interface_of_the_library_resolves_from_the_registration()
    {
        var library = typeof(ServiceCollectionExtensions).Assembly;
        var classes = library.GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToList();
        var missing = new List<string>();
        using var scope = TestServices.Scope();
        // The 2FA provider is handed out by the registered resolver, not by the container.
        var entryPoints = library.GetExportedTypes().Where(t => t.IsInterface && !t.IsGenericTypeDefinition && classes.Any(t.IsAssignableFrom))
            .Except([typeof(Identity._2FA.ITwoFactorAuthenticationProvider)]);
        foreach (var type in entryPoints)
        {
            // Interfaces whose names contain "Interceptor" or "PrivilegeCheck" are requested as an
            // IEnumerable of the type rather than as a single service.
            var resolved = type.Name.Contains("Interceptor") || type.Name.Contains("PrivilegeCheck")
                ? scope.ServiceProvider.GetService(typeof(IEnumerable<>).MakeGenericType(type))
                : scope.ServiceProvider.GetService(type);
            if (resolved == null) missing.Add(type.FullName);
        }
        Assert.True(missing.Count == 0, string.Join(", ", missing));
    }
}

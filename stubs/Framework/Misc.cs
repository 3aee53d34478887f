// Stand-in for the outside framework's entity markers (GALREVAN.Framework.Entities, .Entities.Repositories),
// its Hangfire job attribute (GALREVAN.Framework.Hangfire, .Hangfire.HangfireModels) and one-time passwords
// (GALREVAN.Framework.OneTimePassword, over Otp.NET).

using OtpNet;

namespace GALREVAN.Framework.Entities
{
    // Markers only: nothing is read through them.
    public interface IIdEntity { }
    public interface ICodeEntity { }
    public interface INameEntity { }
    public interface IDescriptionEntity { }
    public interface IImageEntity { }
    public interface IApplicationEntity { }
    public interface IOrderEntity { }
    public interface IIsActiveEntity { }
}

namespace GALREVAN.Framework.Entities.Repositories
{
    /// <summary>Marks the namespace, which the callers import; nothing in it is used.</summary>
    public static class EntityRepositoriesNamespace { }
}

namespace GALREVAN.Framework.Hangfire
{
    /// <summary>Marks a job method that must not be queued twice; a plain attribute here.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DisableMultipleQueuedItemsFilter : Attribute { }
}

namespace GALREVAN.Framework.Hangfire.HangfireModels
{
    /// <summary>Marks the namespace, which the callers import; nothing in it is used.</summary>
    public static class HangfireModelsNamespace { }
}

namespace GALREVAN.Framework.OneTimePassword
{
    public static class TimeBasedOneTimePassword
    {
        /// <summary>A random 160-bit TOTP secret, Base32-encoded.</summary>
        public static string GenerateSecretKey() => Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
    }
}

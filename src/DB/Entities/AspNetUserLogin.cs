using System;
using Microsoft.AspNetCore.Identity;

namespace GALREVAN.Identity.Entities
{
    /// <summary>
    /// An outside login (provider and key) linked to a user; keyed by LoginProvider and
    /// ProviderKey.
    /// </summary>
    public class AspNetUserLogin : IdentityUserLogin<Guid>
    {
    }
}

// Stand-in for the outside framework's API helpers (GALREVAN.Framework.ApiUtils, .Authentication.AuthConfigs,
// .Authentication.Providers, .Authentication.Models): configuration lookup, authentication settings, signed JWTs.

using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;

namespace GALREVAN.Framework.ApiUtils
{
    public static class ConfigUtils
    {
        /// <summary>The configuration read by GetConfig; the host may set it, else appsettings.json of the app folder is read.</summary>
        public static IConfiguration Configuration { get; set; }

        public static string GetConfig(string key) =>
            (Configuration ??= new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json", optional: true).Build())[key];
    }
}

namespace GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs
{
    /// <summary>Bound from the "Authentication" section.</summary>
    public class AuthenticationSettings
    {
        public JwtSetting Jwt { get; set; }
    }

    public class JwtSetting
    {
        /// <summary>HMAC-SHA256 signing key (at least 32 bytes).</summary>
        public string Key { get; set; }

        /// <summary>Token lifetime in minutes.</summary>
        public int TimeToLive { get; set; }
    }
}

namespace GALREVAN.Framework.ApiUtils.Authentication.Models
{
    /// <summary>Marks the namespace, which the callers import; nothing in it is used.</summary>
    public static class AuthenticationModelsNamespace { }
}

namespace GALREVAN.Framework.ApiUtils.Authentication.Providers
{
    public class JwtAuthProvider
    {
        private readonly AuthenticationSettings _settings;

        public JwtAuthProvider(AuthenticationSettings settings) => _settings = settings;

        /// <summary>JWT with the claims, signed with HMAC-SHA256 over Jwt.Key; expires at expireTime (its exp wins over an "exp" claim).</summary>
        public string GenerateJwtToken(List<Claim> claims, DateTime expireTime)
        {
            var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_settings.Jwt.Key)), SecurityAlgorithms.HmacSha256);
            return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: claims, expires: expireTime, signingCredentials: credentials));
        }
    }
}

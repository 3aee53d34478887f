// Stand-in for the outside framework's common helpers (GALREVAN.Framework.Common and its Extensions,
// Exceptions, Enums and Token namespaces): paging models, ids, passwords, e-mail checks, secure query string, tokens.

using System.Collections.Specialized;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.IdentityModel.Tokens;

namespace GALREVAN.Framework.Common
{
    public class Pagination<T>
    {
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public int TotalRecords { get; set; }
        public int TotalPages { get; set; }
        public List<T> Content { get; set; }
    }

    /// <summary>Base of the query models: paging, sort and the shared filters.</summary>
    public class PaginationRequest
    {
        /// <summary>1-based.</summary>
        public int? CurrentPage { get; set; }
        public int? PageSize { get; set; }
        /// <summary>Property name, "-Name" or "Name desc" for descending; several separated by commas.</summary>
        public string Sort { get; set; }
        public string FullTextSearch { get; set; }
        public List<string> ListTextSearch { get; set; }
        public Guid? Id { get; set; }
        public List<Guid> ListId { get; set; }
        public Guid? ApplicationId { get; set; }
        public bool SearchAllApp { get; set; }
        public List<int> UserTypes { get; set; }
        public IEnumerable<string> Codes { get; set; }
        public string Domain { get; set; }
        public List<Dictionary<string, string>> MetadataObj { get; set; }
    }

    public class BaseModel
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
    }

    public static class GuidUtils
    {
        /// <summary>The same text always gives the same Guid (MD5 of its UTF-8 bytes).</summary>
        public static Guid GenerateGuidFromString(string input) => new(MD5.HashData(Encoding.UTF8.GetBytes(input)));
    }

    public static class DateTimeExtensions
    {
        /// <summary>Seconds since 1970-01-01 UTC.</summary>
        public static long ToUnixTime(this DateTime value) => new DateTimeOffset(value).ToUnixTimeSeconds();
    }

    public static class Utils
    {
        private const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
        private const string Specials = "!@#$%^&*";

        /// <summary>Guid text derived from the seed, the same for the same seed.</summary>
        public static string GenerateGuid(string seed) => GuidUtils.GenerateGuidFromString(seed).ToString();

        public static bool IsEmailValid(string email) => MailAddress.TryCreate(email, out var address) && address.Address == email;

        public static string PasswordCreateSalt() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        /// <summary>HMAC-SHA512 of the password keyed with the salt, as Base64.</summary>
        public static string PasswordGenerateHmac(string password, string salt) =>
            Convert.ToBase64String(HMACSHA512.HashData(Encoding.UTF8.GetBytes(salt), Encoding.UTF8.GetBytes(password)));

        public static string PasswordRandomString(int length, bool includeSpecialCharacters = true) =>
            RandomNumberGenerator.GetString(includeSpecialCharacters ? Letters + Specials : Letters, length);
    }

    /// <summary>
    /// Name/value pairs sealed with AES (key derived from <see cref="Key"/>) together with their expiry time.
    /// Key is a random per-process secret unless the host sets it.
    /// </summary>
    public class SecureQueryString : NameValueCollection
    {
        public static string Key { get; set; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        public DateTime ExpireTime { get; set; }

        public string EncryptedString
        {
            get
            {
                var pairs = AllKeys.Select(k => Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(this[k] ?? ""))
                    .Append("expireTime=" + Uri.EscapeDataString(ExpireTime.ToUniversalTime().ToString("o")));
                using var aes = Aes.Create();
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Key));
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(string.Join("&", pairs)), aes.IV);
                return System.Buffers.Text.Base64Url.EncodeToString([.. aes.IV, .. cipher]);
            }
        }
    }
}

namespace GALREVAN.Framework.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>Lower-case slug of the name: accents dropped, other characters become "-".</summary>
        public static string ToUniqueName(this string name)
        {
            var text = name.Trim().ToLowerInvariant().Replace('đ', 'd').Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var c in text)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(char.IsLetterOrDigit(c) ? c : '-');
            }
            return Regex.Replace(sb.ToString(), "-+", "-").Trim('-');
        }

        public static Guid GenerateGuidFromString(this string input) => GuidUtils.GenerateGuidFromString(input);

        public static bool IsValidEmail(this string email) => Utils.IsEmailValid(email);
    }

    public static class ObjectExtensions
    {
        /// <summary>Shallow copy; null stays null.</summary>
        public static T Clone<T>(this T source) where T : class =>
            source == null ? null : (T)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(source, null);
    }
}

namespace GALREVAN.Framework.Common.Exceptions
{
    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message) { }
    }
}

namespace GALREVAN.Framework.Common.Enums
{
    /// <summary>Marks the namespace, which the callers import; nothing in it is used.</summary>
    public static class EnumsNamespace { }
}

namespace GALREVAN.Framework.Common.Configs
{
    /// <summary>Marks the namespace, which the callers import; the settings in it are the product's own.</summary>
    public static class ConfigsNamespace { }
}

namespace GALREVAN.Framework.Common.Token
{
    public class TokenInfo
    {
        public Guid ObjectId { get; set; }
        public int Level { get; set; }
        public DateTime DateTimeExpired { get; set; }
    }

    public static class TokenHelpers
    {
        /// <summary>JWT signed with HMAC-SHA256 over the key, carrying objectId and level, expiring at DateTimeExpired.</summary>
        public static string CreateToken(TokenInfo info, string key)
        {
            var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256);
            var token = new JwtSecurityToken(
                claims: [new Claim("objectId", info.ObjectId.ToString()), new Claim("level", info.Level.ToString())],
                expires: info.DateTimeExpired,
                signingCredentials: credentials);
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        /// <summary>The TokenInfo of a token that CreateToken made with this key and that has not expired; null otherwise.</summary>
        public static TokenInfo ValidateToken(string token, string key)
        {
            try
            {
                var parameters = new TokenValidationParameters
                {
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)),
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ClockSkew = TimeSpan.Zero
                };
                var principal = new JwtSecurityTokenHandler().ValidateToken(token, parameters, out var validated);
                return new TokenInfo
                {
                    ObjectId = Guid.Parse(principal.FindFirst("objectId").Value),
                    Level = int.Parse(principal.FindFirst("level").Value),
                    DateTimeExpired = validated.ValidTo.ToLocalTime()
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

using GALREVAN.Identity.DB.Entities;
using OtpNet;

namespace GALREVAN.Identity._2FA;

/// <summary>
/// Picks the second-factor provider by its name.
/// </summary>
public interface ITwoFactorAuthenticationResolver
{
    ITwoFactorAuthenticationProvider Get2FAProvider(string name);
}

/// <summary>
/// Checks a one-time password against a user.
/// </summary>
public interface ITwoFactorAuthenticationProvider
{
    bool IsValid(IdmUser user, string otp);
}

/// <summary>
/// Time-based one-time passwords (RFC 6238) over the user's stored Base32 secret.
/// </summary>
public class TimeBasedTwoFactorAuthenticationProvider : ITwoFactorAuthenticationProvider
{
    public bool IsValid(IdmUser user, string otp)
    {
        if (string.IsNullOrEmpty(user?.TwoFactorSecret) || string.IsNullOrEmpty(otp))
            return false;
        var totp = new Totp(Base32Encoding.ToBytes(user.TwoFactorSecret));
        return totp.VerifyTotp(otp, out _, VerificationWindow.RfcSpecifiedNetworkDelay);
    }
}

/// <summary>
/// The resolver that the registration gives: every provider name answers with the time-based one.
/// </summary>
public class TwoFactorAuthenticationResolver : ITwoFactorAuthenticationResolver
{
    private readonly TimeBasedTwoFactorAuthenticationProvider _totp = new();

    public ITwoFactorAuthenticationProvider Get2FAProvider(string name) => _totp;
}

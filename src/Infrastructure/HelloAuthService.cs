/*
 * Wraps the Windows user consent verifier so callers get a yes or no availability check and a
 * four-value result instead of platform enums or exceptions; AuthenticateAsync shows the system
 * prompt with the given message.
 */
using Windows.Security.Credentials.UI;

namespace PraxismanagerV2.Infrastructure;

public enum HelloAuthResult
{
    Success,
    Canceled,
    /// <summary>Windows Hello ist für diesen Windows-Benutzer nicht eingerichtet.</summary>
    KeyNotFound,
    Failed
}

/// <summary>
/// Windows Hello (Gesicht, Fingerabdruck, PIN) über die Windows-Benutzerbestätigung.
/// </summary>
public static class HelloAuthService
{
    public static async Task<bool> IsAvailableAsync()
    {
        try
        {
            return await UserConsentVerifier.CheckAvailabilityAsync() == UserConsentVerifierAvailability.Available;
        }
        catch
        {
            // Any exception from the platform call counts as unavailable.
            return false;
        }
    }

    public static async Task<HelloAuthResult> AuthenticateAsync(string message)
    {
        try
        {
            // Other verifier results, such as no device present or a policy block, become Failed.
            return await UserConsentVerifier.RequestVerificationAsync(message) switch
            {
                UserConsentVerificationResult.Verified => HelloAuthResult.Success,
                UserConsentVerificationResult.Canceled => HelloAuthResult.Canceled,
                UserConsentVerificationResult.NotConfiguredForUser => HelloAuthResult.KeyNotFound,
                _ => HelloAuthResult.Failed
            };
        }
        catch
        {
            return HelloAuthResult.Failed;
        }
    }
}

namespace ZalsaTia.Professional.Core.Licensing;

public sealed record LicenseKeyValidationResult(
    bool IsValid,
    string Message,
    string NormalizedKey,
    string Email,
    string VersionScope,
    Guid LicenseId);

public static class LicenseKeyCodec
{
    /// <summary>
    /// Trims and upper-cases the key; dashes are kept. Null gives an empty string.
    /// </summary>
    public static string NormalizeLicenseKey(string? licenseKey) =>
        (licenseKey ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// The project holds no key format and no verification key, so no key can be checked offline:
    /// every key is refused here. LicenseService checks a key here before it asks the licence
    /// server, so no key that this refuses reaches that server either.
    /// </summary>
    public static LicenseKeyValidationResult Validate(string licenseKey) =>
        new(false, "The license key is not valid.", NormalizeLicenseKey(licenseKey), string.Empty, string.Empty, Guid.Empty);
}

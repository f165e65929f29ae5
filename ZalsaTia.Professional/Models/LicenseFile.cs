/*
 * Stored license activation record: the key and licensed email, the version scope, the license,
 * activation and machine identifiers, the activation counts (the maximum defaults to 5), the times
 * of the last and next online checks, and an activation token.
 */
namespace ZalsaTia.Professional.Models;

public sealed class LicenseFile
{
    public string LicenseKey { get; set; } = string.Empty;
    public string LicensedEmail { get; set; } = string.Empty;
    public string VersionScope { get; set; } = string.Empty;
    public DateTime ActivatedUtc { get; set; }
    public string LicenseId { get; set; } = string.Empty;
    public string ActivationId { get; set; } = string.Empty;
    public string MachineHash { get; set; } = string.Empty;
    public int MaxActivations { get; set; } = 5;
    public int ActiveActivations { get; set; }
    public DateTime LastOnlineCheckUtc { get; set; }
    public DateTime NextOnlineCheckUtc { get; set; }
    public string ActivationToken { get; set; } = string.Empty;
}

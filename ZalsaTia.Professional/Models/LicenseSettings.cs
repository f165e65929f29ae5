/*
 * License key, email, version scope and activation time, each nullable so an unset value stays
 * null.
 */
namespace ZalsaTia.Professional.Models;

public sealed class LicenseSettings
{
    public string? LicenseKey { get; set; }
    public string? LicensedEmail { get; set; }
    public string? LicensedVersionScope { get; set; }
    public DateTime? ActivatedUtc { get; set; }
}

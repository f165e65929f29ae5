/*
 * Stored trial record with its key and its UTC start and expiry times.
 */
namespace ZalsaTia.Professional.Models;

public sealed class TrialFile
{
    public string TrialKey { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
}

namespace ZalsaTia.Professional.Services;

/// <summary>
/// Peak sample levels of the left and right channel since the last poll, each 0..1.
/// </summary>
public sealed record StereoPeakLevel(double Left, double Right)
{
    public static StereoPeakLevel Silent { get; } = new(0, 0);
}

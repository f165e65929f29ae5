/*
 * Describes one selectable audio output, where any negative DeviceNumber, including the default
 * -1, marks the default device.
 */
namespace ZalsaTia.Professional.Models;

public sealed class AudioOutputDeviceOption
{
    public int DeviceNumber { get; init; } = -1;

    public required string DisplayName { get; init; }

    public string? DeviceName { get; init; }

    public bool IsDefaultDevice => DeviceNumber < 0;
}

/*
 * Lists NAudio WaveOut playback devices and maps a saved device name back to a device number.
 * GetOutputDevices puts a "Windows Default" entry with a null name first, then adds one entry for
 * each index from 0 to DeviceCount - 1. ResolveWaveOutDeviceNumber matches on product name, so a
 * name that is blank or no longer present falls back to the default device.
 */
using System.Collections.Generic;
using NAudio.Wave;
using ZalsaTia.Professional.Models;

namespace ZalsaTia.Professional.Services;

public static class AudioOutputDeviceService
{
    /// <summary>
    /// Minus one is the WaveOut device number that selects the system's default output mapper.
    /// </summary>
    public const int DefaultWaveOutDeviceNumber = -1;

    public static IReadOnlyList<AudioOutputDeviceOption> GetOutputDevices()
    {
        var devices = new List<AudioOutputDeviceOption>
        {
            new()
            {
                DisplayName = "Windows Default",
                DeviceName = null,
                DeviceNumber = DefaultWaveOutDeviceNumber
            }
        };

        for (var deviceNumber = 0; deviceNumber < WaveOut.DeviceCount; deviceNumber++)
        {
            var capabilities = WaveOut.GetCapabilities(deviceNumber);
            devices.Add(new AudioOutputDeviceOption
            {
                DisplayName = capabilities.ProductName,
                DeviceName = capabilities.ProductName,
                DeviceNumber = deviceNumber
            });
        }

        return devices;
    }

    public static int ResolveWaveOutDeviceNumber(string? preferredDeviceName)
    {
        if (string.IsNullOrWhiteSpace(preferredDeviceName))
        {
            return DefaultWaveOutDeviceNumber;
        }

        for (var deviceNumber = 0; deviceNumber < WaveOut.DeviceCount; deviceNumber++)
        {
            var capabilities = WaveOut.GetCapabilities(deviceNumber);
            // The comparison ignores case and the loop returns the lowest index that matches, so
            // with two devices of the same product name the first one is always chosen.
            if (string.Equals(capabilities.ProductName, preferredDeviceName, StringComparison.OrdinalIgnoreCase))
            {
                return deviceNumber;
            }
        }

        return DefaultWaveOutDeviceNumber;
    }
}

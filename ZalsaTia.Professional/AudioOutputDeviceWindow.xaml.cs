using System.Windows;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional;

public partial class AudioOutputDeviceWindow : Window
{
    /// <summary>
    /// The saved device is preselected by name, ignoring case; a device no longer present selects
    /// "Windows Default", the first entry.
    /// </summary>
    public AudioOutputDeviceWindow(string? currentDeviceName)
    {
        InitializeComponent();
        var devices = AudioOutputDeviceService.GetOutputDevices();
        DeviceComboBox.ItemsSource = devices;
        DeviceComboBox.SelectedItem = devices.FirstOrDefault(device =>
            string.Equals(device.DeviceName, currentDeviceName, StringComparison.OrdinalIgnoreCase)) ?? devices[0];
    }

    /// <summary>Null means the Windows default device.</summary>
    public string? SelectedDeviceName { get; private set; }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedDeviceName = (DeviceComboBox.SelectedItem as AudioOutputDeviceOption)?.DeviceName;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

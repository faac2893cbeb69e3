using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using X3FTester.ManageDevice;

namespace X3FTester;

/// <summary>
/// Lists the bars on the serial ports and opens a ManageDeviceControl for each one connected.
/// </summary>
public sealed partial class MainPage : Page
{
    public event Action? LogoutRequested;

    private List<Device> _devices = new();

    public MainPage()
    {
        InitializeComponent();
        LoadDevices();
    }

    /// <summary>
    /// Windows names a serial port's device "USB Serial Device (COM3)"; that caption is shown, and
    /// the COM name in its brackets is the port.
    /// </summary>
    private void LoadDevices()
    {
        _devices = new List<Device>();
        using var searcher = new ManagementObjectSearcher(
            "SELECT Caption FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'");
        foreach (var entity in searcher.Get())
        {
            var caption = entity["Caption"] as string ?? "";
            var match = Regex.Match(caption, @"\((COM\d+)\)");
            if (match.Success)
                _devices.Add(new Device(caption, match.Groups[1].Value));
        }

        DeviceList.ItemsSource = _devices.Select(d => d.Name).ToList();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        LoadDevices();
    }

    private void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (DeviceList.SelectedIndex < 0)
            return;

        // Each bar gets its own control; it removes itself from DevicePanel when it closes.
        DevicePanel.Children.Add(new ManageDeviceControl(_devices[DeviceList.SelectedIndex].Port));
    }

    private void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        App.AuthService.Logout();
        LogoutRequested?.Invoke();
    }
}

/*
 * Backs a device-management view by holding the serial port and the connected device, and raises
 * change notifications so bound controls refresh. LoadDevice first runs a test on the port and
 * then reads the device's info through a firmware manager. The loading flag drives two opposite
 * visibilities that swap the view between a loading indicator and the device details.
 */
using X3FTester.Firmware;
using X3FTester.ManageDevice;
using X3FTester;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

public class ManageDeviceViewModel : INotifyPropertyChanged
{
    private string _comPort;
    private ConnectedDevice _device;

    private FirmwareManager _firmwareManager;

    public ManageDeviceViewModel(string comPort)
    {
        _comPort = comPort;
        // The manager is built once from the constructor's port, so later ComPort changes reach
        // the test in LoadDevice but not this manager.
        _firmwareManager = new FirmwareManager(ComPort);
    }
    public string ComPort
    {
        get => _comPort;
        set { _comPort = value; OnPropertyChanged(); }
    }

    public ConnectedDevice Device
    {
        get => _device;
        set { _device = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));




    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            _isLoading = value;
            OnPropertyChanged();
            // Both visibilities are computed from IsLoading, so they must be re-announced whenever
            // it changes.
            OnPropertyChanged(nameof(LoadingVisibility));
            OnPropertyChanged(nameof(DeviceVisibility));
        }
    }

    public Visibility LoadingVisibility => IsLoading ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DeviceVisibility => IsLoading ? Visibility.Collapsed : Visibility.Visible;

    private bool _isUpdating;
    public bool IsUpdating
    {
        get => _isUpdating;
        set
        {
            _isUpdating = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LoadingVisibility));
            OnPropertyChanged(nameof(DeviceVisibility));
        }
    }

    public async Task LoadDevice()
    {
        IsLoading = true;
        try
        {
            var tester = new TestManager();
            var result = await tester.TestDevice(_comPort);
            // Device is replaced even when the test fails; only on success is its Address
            // overwritten with the tester's DeviceId.
            Device = await _firmwareManager.getDeviceInfo();
            if (result.Success)
            {
                Device.Address = result.DeviceId;
            }
        }
        finally
        {
            // Runs even if the test or the info read throws, so the view does not stay on the
            // loading indicator.
            IsLoading = false;
        }
    }

    public void UpdateFirmware()
    {
        IsUpdating = true;
    }

}

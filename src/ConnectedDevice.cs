/*
 * Holds the bindable state of one connected device for the UI. Each property setter stores its new
 * value and raises PropertyChanged only when the value differs from the current one, so repeated
 * assignments of an equal value cause no UI refresh.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.IO.Ports;
using System.Linq;
using Microsoft.UI.Dispatching;
using X3FTester.Firmware.McuMgr;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;

namespace X3FTester
{
    public class ConnectedDevice : INotifyPropertyChanged
    {
        private string _port;
        private string _address;
        private string _serialNumber;
        private string _firmwareVersion;
        private bool _needsFirmwareUpdate;
        private FirmwareInfo _images;

        public string Port { get => _port; set { if (_port != value) { _port = value; OnPropertyChanged(); } } }
        public string Address { get => _address; set { if (_address != value) { _address = value; OnPropertyChanged(); } } }
        public string SerialNumber { get => _serialNumber; set { if (_serialNumber != value) { _serialNumber = value; OnPropertyChanged(); } } }
        public string FirmwareVersion { get => _firmwareVersion; set { if (_firmwareVersion != value) { _firmwareVersion = value; OnPropertyChanged(); } } }
        public bool NeedsFirmwareUpdate { get => _needsFirmwareUpdate; set { if (_needsFirmwareUpdate != value) { _needsFirmwareUpdate = value; OnPropertyChanged(); } } }
        /// <summary>
        /// Full FirmwareInfo from the device.
        /// </summary>
        public FirmwareInfo Images { get => _images; set { if (_images != value) { _images = value; OnPropertyChanged(); } } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass no string.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

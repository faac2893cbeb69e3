/*
 * Simple holder that pairs a name with a port string; both can be changed after construction.
 */
using Microsoft.UI.Dispatching;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Buffers;
using System.IO.Ports;
using X3FTester.Firmware.McuMgr;

namespace X3FTester
{
    internal class Device
    {
        public Device(string name, string port)
        {
            Name = name;
            Port = port;
        }

        public string Name { get; set; }
        public string Port { get; set; }

    }
}

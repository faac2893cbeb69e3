/*
 * Checks and updates device firmware over a serial port by handing each device command to an
 * McuMgr bound to the same port name. Reading device info asks the tool for the image list, takes
 * the active slot's version and compares it with the newest version named in a JSON manifest
 * downloaded over HTTP. Updating downloads that manifest again, fetches the binary it points to
 * and uploads it with per-line progress, while test, confirm and reset reduce the tool's result to
 * its Success flag. Port availability is polled separately by opening the serial port directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using X3FTester.Firmware.McuMgr;
using System.Collections.Generic;
using System.Net;
using System.IO.Ports;

namespace X3FTester.Firmware
{
    internal struct FirmwareManagerResult
    {
        public string error;
        public string data;
    }

    public class FirmwareManager
    {
        /// <summary>
        /// Both fields hold the port name from the constructor; connectionString is also used for
        /// direct serial probing and in error messages.
        /// </summary>
        private McuMgr.McuMgr mcuMgr;
        private string connectionString;

        /// <summary>
        /// Address of the JSON manifest for the newest release; it is downloaded again by every
        /// update check and every update, never cached.
        /// </summary>
        string firmwareLocation = "https://firmware.example/production/latest";

        public FirmwareManager(string comPort)
        {
            this.connectionString = comPort;
            this.mcuMgr = new McuMgr.McuMgr(comPort);
        }

        /// <summary>
        /// Builds a ConnectedDevice from the tool's image list, including whether the active
        /// version is older than the manifest's; any parser exception from the image list
        /// propagates to the caller.
        /// </summary>
        public async Task<ConnectedDevice> getDeviceInfo()
        {
            var res = await mcuMgr.getImageInfoAsync();

            // Null means the tool reported failure; because executeCommandAsync already retries
            // once, these two calls can launch the tool up to four times.
            if (res == null)
            {
                // try it again
                res = await mcuMgr.getImageInfoAsync();
            }
            if (res == null) throw new InvalidOperationException("No bar answered on " + connectionString);

            var device = new ConnectedDevice();
            device.Images = res;
            // Null when neither slot is flagged active, and then the Version constructor below
            // throws instead of a device being returned.
            device.FirmwareVersion = res.GetActiveVersion();
            device.Port = connectionString;
            device.NeedsFirmwareUpdate = barNeedsUpdate(new Version(device.FirmwareVersion));

            return device;
        }

        /// <summary>
        /// Downloads the manifest and then the binary it names into the temp folder, and uploads
        /// that file; progress gets each raw stdout line of the upload, and this method does not
        /// delete the downloaded file.
        /// </summary>
        public async Task<FirmwareUpdateResult> UpdateFirmware(Action<string> progress)
        {
            var firmwareFile = fetchLatestFirmwareVersion().getFirmwareFile();

            var result = await mcuMgr.updateFirmwareAsync(firmwareFile, progress);
            return result;
        }

        /// <summary>
        /// The hash must be non-empty hex; anything else makes McuMgr fail without launching the
        /// tool, so this returns false.
        /// </summary>
        public async Task<bool> TestFirmware(string hash)
        {
            var result = await mcuMgr.markForTest(hash);
            return result.Success;
        }

        /// <summary>
        /// True when either of the tool's two reset attempts writes nothing to stderr.
        /// </summary>
        public async Task<bool> ResetDevice()
        {
            var result = await mcuMgr.resetDeviceAsync();
            return result.Success;
        }

        public async Task<bool> ConfirmFirmware(string hash)
        {
            var result = await mcuMgr.confirmUpdateAsync(hash);

            return result.Success;
        }


        /// <summary>
        /// Waits for the port to be openable again, returning false after 60 failed attempts.
        /// </summary>
        public async Task<bool> WaitForDevice()
        {
            SerialPort port = new SerialPort(connectionString, 115200);

            int counter = 0;
            while (true)
            {
                await Task.Delay(1000);
                // Each failure costs two one-second delays and this check runs after the first
                // delay, so a port that never opens gives false after 60 failures and 121 seconds
                // of delays, while a port that opens at once gives true after about one second.
                if (counter >= 60) return false;
                try
                {
                    // Nothing is sent or read; opening and closing only shows the port name can
                    // currently be opened.
                    port.Open();
                    port.Close();
                    return true;
                }
                catch (Exception)
                {
                    counter++;
                    await Task.Delay(1000);
                    continue;
                }
            }
        }

        /// <summary>
        /// Version compares numerically component by component, so 1.9.0 is older than 1.10.0, and
        /// a missing component counts below zero, so 1.2 is older than 1.2.0; equal versions need
        /// no update.
        /// </summary>
        public bool barNeedsUpdate(Version barVersion)
        {
            var wireless = fetchLatestFirmwareVersion();
            Version wirelessVersion = new Version(wireless.Version);

            return barVersion < wirelessVersion;
        }

        /// <summary>
        /// Downloads the manifest synchronously and deserializes it; HTTP and JSON errors are not
        /// caught here.
        /// </summary>
        private FirmwareVersion fetchLatestFirmwareVersion()
        {
            string wirelessData;
            using (WebClient client = new WebClient())
            {
                wirelessData = client.DownloadString(firmwareLocation);
            }

            // Lets lowercase keys such as version and url bind to the Version and Url properties.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            return JsonSerializer.Deserialize<FirmwareVersion>(wirelessData, options);
        }

        private Version parseImageResult(string imageStr)
        {
            string pattern = @"image=(?<image>\d+) slot=(?<slot>\d+)\s+version:\s+(?<version>[\d.]+)\s+bootable:\s+(?<bootable>true|false)\s+flags:\s+(?<flags>[\w ]+)\s+hash:\s+(?<hash>\w+)\s+Split status:\s+(?<split>N/A|\d+)";
            var map = new Dictionary<string, object>();

            Match match = Regex.Match(imageStr, pattern);

            if (match.Success)
            {
                map.Add("image", int.Parse(match.Groups["image"].Value));
                map.Add("slot", int.Parse(match.Groups["slot"].Value));
                map.Add("version", match.Groups["version"].Value);
                map.Add("bootable", bool.Parse(match.Groups["bootable"].Value));
                map.Add("flags", match.Groups["flags"].Value.Split(' '));
                map.Add("hash", match.Groups["hash"].Value);
                map.Add("split", (match.Groups["split"].Value == "N/A") ? null : int.Parse(match.Groups["split"].Value));

                return new Version((string)map["version"]);
            }
            else
            {
                return new Version("0.0.0");
            }
        }

        private void callMcuMgrForDuration(string port, string command)
        {
            string fileName = "X3FTester.mcumgr.exe";
            string tempFilePath = Path.GetTempFileName();
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName))
            {
                byte[] data = new byte[resource.Length];
                resource.Read(data, 0, data.Length);
                File.WriteAllBytes(tempFilePath, data);
            }

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.CreateNoWindow = false;
            psi.UseShellExecute = false;

            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.FileName = tempFilePath;
            psi.WindowStyle = ProcessWindowStyle.Normal;
            psi.Arguments = $"--conntype serial --connstring=\"dev={port},baud=115200,mtu=512\" " + command;

            try
            {
                using (Process process = Process.Start(psi))
                {
                    process.OutputDataReceived += Process_OutputDataReceived;
                    process.ErrorDataReceived += Process_ErrorDataReceived;

                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                }
            }
            finally
            {
                File.Delete(tempFilePath);
            }
        }

        private void processUpdateInfo(string data)
        {
            Regex regex = new Regex(@"(?<completed>\d+\.\d+) KiB \/ (?<total>\d+\.\d+) KiB\s+(?<percent>\d+\.\d+)%\s+(?<speed>\d+\.\d+) KiB\/s\s+(?<time>\d{2}m\d{2}s)");
            Match match = regex.Match(data);

            if (match.Success)
            {
                string completed = match.Groups["completed"].Value;
                string total = match.Groups["total"].Value;
                string percent = match.Groups["percent"].Value;
                string speed = match.Groups["speed"].Value;
                string time = match.Groups["time"].Value;

                Dictionary<string, string> map = new Dictionary<string, string>();
                map.Add("completed", completed);
                map.Add("total", total);
                map.Add("percent", percent);
                map.Add("speed", speed);
                map.Add("time", time);

            }
        }

        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
        }


        private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                Console.WriteLine("Error: " + e.Data);
            }
        }

        private string callMcuMgr(string port, string command)
        {
            string fileName = "X3FTester.mcumgr.exe";
            string tempFilePath = Path.GetTempFileName();
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName))
            {
                byte[] data = new byte[resource.Length];
                resource.Read(data, 0, data.Length);
                File.WriteAllBytes(tempFilePath, data);
            }

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.CreateNoWindow = false;
            psi.UseShellExecute = false;

            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.FileName = tempFilePath;
            psi.WindowStyle = ProcessWindowStyle.Normal;
            psi.Arguments = $"--conntype serial --connstring=\"dev={port},baud=115200,mtu=512\" " + command;

            string output = "";
            try
            {
                using (Process process = Process.Start(psi))
                {
                    var errorRead = process.StandardError.ReadToEndAsync();
                    output = process.StandardOutput.ReadToEnd();
                    string error = errorRead.Result;

                    process.WaitForExit();
                    return output;
                }
            }
            finally
            {
                File.Delete(tempFilePath);
            }
        }
    }
}

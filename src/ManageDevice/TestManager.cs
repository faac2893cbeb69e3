using System;
using System.IO.Ports;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace X3FTester.ManageDevice
{
    /// <summary>
    /// Runs the device self-test over serial and checks the reported force against a fixed window.
    /// </summary>
    class TestManager
    {
        public async Task<FirmwareTestResult> TestDevice(string port)
        {
            // 115200 baud, 8N1, no handshake, with DTR and RTS asserted.
            SerialPort serialPort = new SerialPort();
            serialPort.BaudRate = 115200;
            serialPort.PortName = port;
            serialPort.WriteTimeout = 1000;
            serialPort.ReadTimeout = 5000;
            serialPort.RtsEnable = true;
            serialPort.DtrEnable = true;
            serialPort.Handshake = Handshake.None;
            serialPort.Parity = Parity.None;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;


            // Open errors are not caught here and reach the caller, unlike read and parse errors.
            serialPort.Open();
            await Task.Delay(500); // give it a bit to stabilize

            // --- run the serial interactions on a background thread so UI stays responsive ---
            FirmwareTestResult result = await Task.Run(() =>
            {
                string lastLineSeen = null;

                try
                {
                    // Kick off the device side preflight/test run
                    serialPort.WriteLine("start_test" + '\n');

                    // Read until EOF (ReadLine throws on timeout)
                    string line;
                    // Each ReadLine waits at most ReadTimeout (5 s); every line restarts that
                    // wait, so lines that match neither case keep the loop going.
                    while ((line = serialPort.ReadLine()) != null)
                    {
                        lastLineSeen = line;

                        // Fast-path classification so we don’t try to parse non-JSON
                        if (line.Contains("Result"))
                        {
                            // The "Result" check runs first, so a line containing both words is
                            // parsed as a result.
                            var reply = JsonSerializer.Deserialize<TestResult>(line);

                            // Bounds are inclusive: 6000 and 9000 pass, 5999.9 fails.
                            var expectedMin = 6000.0;
                            var expectedMax = 9000.0;

                            if (reply.Result.Force < expectedMin ||
                                reply.Result.Force > expectedMax)
                            {
                                var err = $"The measured force {reply.Result.Force} was outside the expected range. {expectedMin} <= force <= {expectedMax}";
                                return new FirmwareTestResult(false, reply.Result.Address, reply.Result.Force, err);
                            }

                            return new FirmwareTestResult(true, reply.Result.Address, reply.Result.Force, "");
                        }

                        if (line.Contains("Error"))
                        {
                            // Error replies always carry force 0.
                            var err = JsonSerializer.Deserialize<ErrorResult>(line);
                            return new FirmwareTestResult(false, err.Address, 0, err.Error);
                        }

                        // Non-JSON trash lines are ignored quietly
                    }

                    // Shouldn’t normally hit here (ReadLine throws on timeout), but guard anyway
                    return new FirmwareTestResult(false, "unknown", 0, "Unexpected response.");
                }
                catch (TimeoutException)
                {
                    return new FirmwareTestResult(false, "unknown", 0, "Connection timed out.");
                }
                catch (JsonException je)
                {
                    // We read a line but couldn’t parse JSON as expected.
                    // Try to salvage an address if it looks like JSON-ish; otherwise report minimal info.
                    string maybeAddr = TryExtractAddress(lastLineSeen); // cheap regex hack
                    // lastLineSeen is the line whose parse failed, so its address can still be
                    // reported.
                    return new FirmwareTestResult(false, maybeAddr ?? "unknown", 0,
                        "Invalid response from device: " + je.Message);
                }
                finally
                {
                    // Closes the port on every exit path, including timeouts and parse failures.
                    serialPort.Close();
                }
            });

            return result;
        }

        // Minimal regex fallback to extract "Address":"…" if JSON parsing failed.
        private static string TryExtractAddress(string line)
        {
            // Null or empty input gives "unknown"; whitespace after the colon is allowed.
            if (string.IsNullOrEmpty(line)) return "unknown";
            var m = Regex.Match(line, "\"Address\":\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : "unknown";
        }
    }

    /// <summary>
    /// DeviceId is the device's reported Address, or "unknown" when none could be read; Force is 0
    /// unless a result line was parsed.
    /// </summary>
    class FirmwareTestResult
    {
        public bool Success { get; set; }
        public string DeviceId { get; set; }
        public double Force { get; set; }
        public string Error { get; set; }

        public FirmwareTestResult(bool success, string deviceId, double force, string error)
        {
            this.Success = success;
            this.DeviceId = deviceId;
            this.Force = force;
            this.Error = error;
        }
    }
}

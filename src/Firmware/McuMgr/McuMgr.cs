/*
 * Drives the command-line executable embedded as the X3FTester.mcumgr.exe resource, talking to the
 * device through a serial connection string. Each command extracts the executable to a fresh temp
 * file, runs it with redirected output and deletes the file once the run completes. Image listing,
 * test, confirm, reset and echo go through a path that retries once and treats any stderr text as
 * failure, while uploads go through a path that streams stdout lines to a progress callback and
 * does not retry. Results come back as FirmwareUpdateResult, or as parsed FirmwareInfo for the
 * image list.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace X3FTester.Firmware.McuMgr
{
    public class McuMgr
    {
        /// <summary>
        /// Serial port name inserted as dev= into every command line.
        /// </summary>
        private string connection;

        public McuMgr(string connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Returns null when both attempts of the command produce stderr output; otherwise the
        /// parser may throw for malformed text.
        /// </summary>
        public async Task<FirmwareInfo> getImageInfoAsync()
        {
            string command = "image list";
            var outputInfo = await executeCommandAsync(command);

            if (outputInfo.Success)
            {
                return FirmwareParser.ParseFirmwareInfo(outputInfo.Result);
            }

            return null;
        }

        /// <summary>
        /// A missing file is reported as a failure without launching the tool; on success Result is
        /// empty, since upload output goes only to progress.
        /// </summary>
        public async Task<FirmwareUpdateResult> updateFirmwareAsync(string firmwareFile, Action<string> progress)
        {
            if (!System.IO.File.Exists(firmwareFile))
            {
                return new FirmwareUpdateResult(false, "", "Firmware Update File not found");
            }

            // The path is quoted so temp paths containing spaces stay one argument.
            string command = "image upload -e \"" + firmwareFile + "\"";
            var outputInfo = await executeCommandWithProgressAsync(command, (progressString) =>
            {
                progress.Invoke(progressString);
            });

            return outputInfo;
        }

        private FirmwareUploadProgress parseUploadString(string progressString)
        {
            string completed = "0";
            string total = "0";
            string percent = "0";
            string speed = "0";
            string time = "0";

            MatchCollection matchCollection = Regex.Matches(progressString, "(\\d+(?:\\.\\d+)?)\\s*(?:([KM]iB)|B)\\s*/\\s*(\\d+(?:\\.\\d+)?)\\s*(?:([KM]iB)|B)?\\s*(\\d+(?:\\.\\d+)?)%\\s*(\\d+(?:\\.\\d+)?)\\s*(?:([KM]iB)|B)/s\\s*(\\d+.*s)");
            if (matchCollection.Count > 0)
            {
                Match match = matchCollection[0];
                completed = match.Groups[1].Value;
                if (!string.IsNullOrEmpty(match.Groups[2].Value))
                {
                    completed = ((int)(Double.Parse(completed) * (match.Groups[2].Value == "KiB" ? 1024 : 1048576))).ToString();
                }

                total = match.Groups[3].Value;
                if (!string.IsNullOrEmpty(match.Groups[4].Value))
                {
                    total = ((int)(Double.Parse(total) * (match.Groups[4].Value == "KiB" ? 1024 : 1048576))).ToString();
                }

                percent = match.Groups[5].Value;

                speed = match.Groups[6].Value;
                if (!string.IsNullOrEmpty(match.Groups[7].Value))
                {
                    speed = ((int)(Double.Parse(speed) * (match.Groups[7].Value == "KiB" ? 1024 : 1048576))).ToString();
                }

                time = match.Groups[8].Value;
            }
            else
            {
                matchCollection = Regex.Matches(progressString, @"(\d+)\s*B\s*/\s*(\d+)\s*(?:B)?\s*(\d+(?:\.\d+)?)%");
                if (matchCollection.Count > 0)
                {
                    Match match = matchCollection[0];
                    completed = match.Groups[1].Value;
                    total = match.Groups[2].Value;
                    percent = match.Groups[3].Value;
                }
            }

            return new FirmwareUploadProgress(speed, percent, completed, total, time);
        }

        public async Task<FirmwareUpdateResult> resetDeviceAsync()
        {
            string command = "reset";
            var outputInfo = await executeCommandAsync(command);

            return outputInfo;
        }

        public async Task<FirmwareUpdateResult> waitForDeviceAsync()
        {
            string command = "echo";
            var outputInfo = await executeCommandAsync(command);

            return outputInfo;
        }

        /// <summary>
        /// The hash check runs before the command is built, so the tool is not even extracted for a
        /// rejected hash.
        /// </summary>
        public async Task<FirmwareUpdateResult> markForTest(string hash)
        {
            if (!isValidHash(hash))
            {
                return new FirmwareUpdateResult(false, "", "Invalid image hash");
            }

            string command = "image test " + hash;
            var outputInfo = await executeCommandAsync(command);

            return outputInfo;
        }

        /// <summary>
        /// Same hex check as markForTest; the confirm command then runs through the retrying path.
        /// </summary>
        public async Task<FirmwareUpdateResult> confirmUpdateAsync(string firmwareHash)
        {
            if (!isValidHash(firmwareHash))
            {
                return new FirmwareUpdateResult(false, "", "Invalid image hash");
            }

            string command = "image confirm " + firmwareHash;
            var outputInfo = await executeCommandAsync(command);

            return outputInfo;
        }

        /// <summary>
        /// One or more hex digits only, e.g. a1B2 passes while null, an empty string or a1 b2 fail,
        /// which keeps spaces and quotes out of the command line.
        /// </summary>
        private static bool isValidHash(string hash)
        {
            return hash != null && Regex.IsMatch(hash, "^[0-9a-fA-F]+$");
        }

        /// <summary>
        /// Runs the tool once with asynchronous line events: each non-empty stdout line goes to
        /// progress, and any non-empty stderr line marks the run failed, the last such line
        /// becoming the error message.
        /// </summary>
        private async Task<FirmwareUpdateResult> executeCommandWithProgressAsync(string command, Action<string> progress)
        {
            bool hadErrors = false;
            string errorMessage = "";
            ProcessStartInfo psi = buildCommand(command);

            try
            {
                using (Process process = Process.Start(psi))
                {
                    // Raised on a thread-pool thread, so progress callbacks do not run on the
                    // caller's thread.
                    process.OutputDataReceived += (sender, e) =>
                    {
                        // Handle the process progress here.
                        if (!string.IsNullOrEmpty(e.Data))
                        {
                            progress?.Invoke(e.Data);
                        }
                    };

                    process.ErrorDataReceived += (sender, e) =>
                    {
                        // Handle the error data,
                        if (!string.IsNullOrEmpty(e.Data))
                        {
                            hadErrors = true;
                            errorMessage = e.Data;
                        }
                    };

                    process.EnableRaisingEvents = true;
                    process.Exited += new EventHandler(update_result);
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // The parameterless WaitForExit also waits for the redirected streams to be
                    // drained, so hadErrors and errorMessage are final when read.
                    return await Task.Run(() =>
                    {
                        process.WaitForExit();

                        if (hadErrors)
                        {
                            return new FirmwareUpdateResult(false, "", errorMessage);
                        }

                        return new FirmwareUpdateResult(true, "", "");
                    });
                }
            }
            catch (Exception e)
            {
                // Exceptions from starting or awaiting the process become a failed result.
                return new FirmwareUpdateResult(false, "", e.Message);
            }
            finally
            {
                // Runs after the awaited wait completes, so the temp executable is deleted only
                // once the process has exited.
                File.Delete(psi.FileName);
            }
        }

        /// <summary>
        /// Extracts the tool once, runs it, and reruns the same file if the first run wrote to
        /// stderr; the second result is returned as is.
        /// </summary>
        private async Task<FirmwareUpdateResult> executeCommandAsync(string command)
        {
            ProcessStartInfo psi = buildCommand(command);

            var outputInfo = await runProcess(psi);
            if (!outputInfo.Success)
            {
                // try it again
                outputInfo = await runProcess(psi);
            }
            // Deletion happens only after both attempts, because the retry reuses the same
            // extracted file.
            File.Delete(psi.FileName);

            return outputInfo;
        }

        /// <summary>
        /// Success is decided only by stderr being empty, not by exit code; e.g. a run printing a
        /// table to stdout and nothing to stderr returns Success with that table as Result.
        /// </summary>
        private async Task<FirmwareUpdateResult> runProcess(ProcessStartInfo psi)
        {
            using (Process process = Process.Start(psi))
            {

                return await Task.Run(() =>
                {
                    // Stderr is read concurrently with stdout so a full stderr pipe cannot stall
                    // the child while stdout is being drained.
                    var errorRead = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEndAsync().Result;
                    string error = errorRead.Result;
                    process.WaitForExit();
                    if (error != "") return new FirmwareUpdateResult(false, "", error);

                    return new FirmwareUpdateResult(true, output, "");
                });
            }
        }

        /// <summary>
        /// Copies the embedded executable into a new temp file on every call; callers delete
        /// psi.FileName once done with it.
        /// </summary>
        private ProcessStartInfo buildCommand(string command)
        {
            string fileName = "X3FTester.mcumgr.exe";
            string tempFilePath = Path.GetTempFileName();
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName))
            {
                byte[] data = new byte[resource.Length];
                resource.Read(data, 0, data.Length);
                File.WriteAllBytes(tempFilePath, data);
            }

            return new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,

                RedirectStandardOutput = true,
                RedirectStandardError = true,
                FileName = tempFilePath,
                WindowStyle = ProcessWindowStyle.Normal,
                Arguments = $"--conntype serial --connstring=\"dev={connection},baud=115200,mtu=512\" -t 5 -r 5 " + command
            };
        }

        internal static void update_result(object sender, EventArgs e)
        {
        }
    }
}

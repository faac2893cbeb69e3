/*
 * Provides a WinUI control for managing one device on a serial port. Once loaded, it asks the view
 * model to load the device and opens the offline popup if that throws. The firmware button uploads
 * through FirmwareManager, then reads slot 1's hash, marks it for test, resets, waits for the
 * device, confirms the hash and reloads. The test button runs TestManager on the port, posts the
 * result to "bars/test-results" with retries, and shows a success or error template. Work that may
 * finish off the UI thread reaches controls through DispatcherQueue.TryEnqueue, and a static flag
 * blocks overlapping tests.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.Foundation.Metadata;
using WinRT.Interop;
using System.Management;
using MediaColor = Microsoft.UI.Colors;
using MediaRectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using System.Runtime;
using Microsoft.UI.Text;
using System.Collections.Generic;
using X3FTester.ManageDevice.FirmwareUpdate;
using X3FTester.Firmware;
using X3FTester.Firmware.McuMgr;

namespace X3FTester.ManageDevice
{
    public sealed partial class ManageDeviceControl : UserControl
    {
        /// <summary>
        /// Built in the constructor and also set as DataContext, so XAML bindings and code-behind
        /// share the same device state.
        /// </summary>
        public readonly ManageDeviceViewModel _viewModel;


        private string comPort;
        /// <summary>
        /// Static, so one running test blocks the test button on every instance of this control,
        /// not just this one.
        /// </summary>
        private static bool isProcessing = false;
        /// <summary>
        /// Replaced on every finished test, so it only ever refers to the most recently shown
        /// result.
        /// </summary>
        private ContentControl SuccessContent;



        /// <summary>
        /// Device loading waits for Loaded rather than running here, so the named popups and
        /// containers exist in the tree before InitializeAsync can touch them.
        /// </summary>
        public ManageDeviceControl(string comPort)
        {
            this.comPort = comPort;
            this.InitializeComponent();
            _viewModel = new ManageDeviceViewModel(comPort);
            this.DataContext = _viewModel;

            this.Loaded += OnLoadedAsync;
        }


        /// <summary>
        /// Must be async void to match the event signature; InitializeAsync catches its own
        /// exceptions, so none escape this handler.
        /// </summary>
        private async void OnLoadedAsync(object sender, RoutedEventArgs e) => await InitializeAsync();

        /// <summary>
        /// Also reused after a successful firmware update, so a failed reconnect there opens
        /// OfflinePopup in the same way.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                await _viewModel.LoadDevice();
            } catch (Exception)
            {
                OfflinePopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Each step after the upload sets the state to "Failure" and returns on error, leaving the
        /// progress control in place and DeviceInfoContainer collapsed.
        /// </summary>
        private async void UpdateFirmwareButton_Click(object sender, RoutedEventArgs e)
        {
            // Close popups
            DeviceInfoContainer.Visibility = Visibility.Collapsed;

            // Set up firmware update container
            FirmwareUpdateControl firmwareUpdateControl = new();
            firmwareUpdateControl.UpdateState("Uploading");
            FirmwareUpdateProgressContainer.Children.Clear();
            FirmwareUpdateProgressContainer.Children.Add(firmwareUpdateControl);

            // Launch firmware update
            FirmwareManager manager = new(this.comPort);
            // Progress messages are routed through this control's DispatcherQueue, so the progress
            // control is updated on the UI thread whichever thread raises them.
            FirmwareUpdateResult result = await manager.UpdateFirmware((msg) =>
            {
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
                {
                    firmwareUpdateControl.UpdateProgress(msg);
                });
            });


            #region On Complete

            if (result.Success)
            {
                firmwareUpdateControl.UpdateState("Confirming");

                firmwareUpdateControl.UpdateProgress("Waiting for bar to reset.");

                ConnectedDevice deviceInfo;
                try
                {
                    deviceInfo = await manager.getDeviceInfo();
                }
                catch (Exception)
                {
                    firmwareUpdateControl.UpdateState("Failure");
                    firmwareUpdateControl.UpdateProgress("Failed to read the bar's images.");
                    return;
                }
                // The same slot 1 hash is passed to both TestFirmware and ConfirmFirmware, so the
                // image marked for test is the one confirmed after the reset.
                string newHash = deviceInfo.Images.Slot1.Hash;

                if (!await manager.TestFirmware(newHash))
                {
                    firmwareUpdateControl.UpdateState("Failure");
                    firmwareUpdateControl.UpdateProgress("Failed to mark firmware for test.");
                    return;
                } 
                // The order is test, reset, wait, confirm. Confirming runs only after the device
                // has come back from the reset.
                if (!await manager.ResetDevice())
                {
                    firmwareUpdateControl.UpdateState("Failure");
                    firmwareUpdateControl.UpdateProgress("Failed to reset device.");
                    return;
                }
                if (!await manager.WaitForDevice())
                {
                    firmwareUpdateControl.UpdateState("Failure");
                    firmwareUpdateControl.UpdateProgress("Timed out while waiting for bar to reset.");
                    return;
                }
                if (!await manager.ConfirmFirmware(newHash))
                {
                    firmwareUpdateControl.UpdateState("Failure");
                    firmwareUpdateControl.UpdateProgress("Failed to mark new firmware as confirmed.");
                    return;
                }

                firmwareUpdateControl.UpdateState("Success!");
                firmwareUpdateControl.UpdateProgress("Reconnecting to bar.");
                
                // If reconnecting fails, InitializeAsync opens OfflinePopup, but the progress
                // control is still cleared and the device info shown again.
                await InitializeAsync();
                FirmwareUpdateProgressContainer.Children.Clear();
                DeviceInfoContainer.Visibility = Visibility.Visible;
            }
            else
            {
                // On a failed upload, no test, reset or confirm step runs, and the manager's own
                // error message is shown.
                firmwareUpdateControl.UpdateState("Failure");
                firmwareUpdateControl.UpdateProgress(result.ErrorMessage);
            }

            #endregion
        }

        #region Popups

        // Bar Info Popup
        private void ClosePopupClicked(object sender, RoutedEventArgs e)
        {
            if (StandardPopup.IsOpen)
            {
                StandardPopup.IsOpen = false;
            }
        }


        // Disconnected Device Popup
        private void CloseOfflinePopupClicked(object sender, RoutedEventArgs e)
        {
            if (OfflinePopup.IsOpen)
            {
                OfflinePopup.IsOpen = false;

                // Close ManageDeviceControl
                if (this.Parent is Panel parentPanel)
                {
                    // Removal only happens when the parent is a Panel; under any other parent the
                    // popup closes but the control stays.
                    parentPanel.Children.Remove(this);
                }
            }
        }

        #endregion

        #region Test
        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Close ManageDeviceControl
            if (this.Parent is Panel parentPanel)
            {
                parentPanel.Children.Remove(this);
            }
        }

        private void TestButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a serial number no test starts, and StandardPopup opens instead.
            if (_viewModel.Device.SerialNumber == "" || _viewModel.Device.SerialNumber == null)
            {
                StandardPopup.IsOpen = true;
                return;
            }

            // Checked after the serial number, so a missing serial still opens the popup even
            // while another test is running.
            if (isProcessing)
            {
                return;
            }


            TestContainer.Visibility = Visibility.Visible;
            // The ring stays as a placeholder until UpdateTestResultUI replaces it; on any failure
            // path it is left showing behind the offline popup.
            ProgressRing ring = new();
            TestContainer.Children.Clear();
            TestContainer.Children.Add(ring);

            // Not awaited. Because testDevice sets isProcessing before its first await, the flag
            // is already true when this click handler returns.
            testDevice(this.comPort);
        }

        /// <summary>
        /// Every exception is caught here, logged and turned into the offline popup, because an
        /// async void method has no caller to observe errors.
        /// </summary>
        private async void testDevice(string port)
        {
            isProcessing = true;


            try
            {
                App.Logger.LogInfo("Starting device test", new Dictionary<string, object>
                {
                    { "port", port },
                    { "serialNumber", _viewModel.Device?.SerialNumber }
                });

                // Run hardware test in background
                var testManager = new TestManager();
                FirmwareTestResult result = await testManager.TestDevice(port);

                App.Logger.LogInfo("Hardware test completed", new Dictionary<string, object>
                {
                    { "success", result.Success },
                    { "deviceId", result.DeviceId },
                    { "force", result.Force },
                    { "error", result.Error }
                });

                // Submit test results
                if (!await SubmitTestResultWithRetry(result))
                {
                    // A test that ran but could not be submitted is not shown; the user sees only
                    // the offline popup.
                    ShowOfflinePopup();
                    return;
                }

                // Update UI with success
                UpdateTestResultUI(result);
            }
            catch (Exception ex)
            {
                App.Logger.LogError("Unexpected error during device test", ex);
                ShowOfflinePopup();
            }
            finally
            {
                // Runs on success, on the early return and on exceptions, so the test button is
                // never left locked.
                isProcessing = false;
            }
        }


        /// <summary>
        /// With maxRetries 3 there are up to three POSTs, waiting 1000 ms after attempt 1 and 2000
        /// ms after attempt 2, with no wait after the last. Returns true only on a success status.
        /// </summary>
        private async Task<bool> SubmitTestResultWithRetry(FirmwareTestResult result, int maxRetries = 3)
        {
            var testSuccess = result.Success ? "success" : "error";
            // A null device sends an empty serial number rather than failing.
            var serialNumber = _viewModel.Device?.SerialNumber ?? string.Empty;

            // The same anonymous object is logged and posted on every attempt, so all retries
            // carry the timestamp taken here.
            var requestData = new
            {
                deviceId = result.DeviceId,
                serialNumber = serialNumber,
                test = new
                {
                    success = testSuccess,
                    force = result.Force,
                    error = result.Error ?? "",
                    timestamp = DateTime.UtcNow.ToString("o")
                }
            };

            App.Logger.LogApiRequest("POST", "bars/test-results", requestData);

            int attempt = 1;
            while (attempt <= maxRetries)
            {
                try
                {
                    var stopwatch = Stopwatch.StartNew();
                    var response = await App.ApiClient.PostAsync("bars/test-results", requestData);
                    stopwatch.Stop();

                    var responseContent = await response.Content.ReadAsStringAsync();
                    var statusCode = (int)response.StatusCode;

                    App.Logger.LogApiResponse("POST", "bars/test-results", statusCode,
                        responseContent, stopwatch.Elapsed);

                    if (response.IsSuccessStatusCode)
                    {
                        App.Logger.LogInfo("Test result submitted successfully", new Dictionary<string, object>
                        {
                            { "deviceId", result.DeviceId },
                            { "serialNumber", serialNumber },
                            { "testSuccess", result.Success },
                            { "force", result.Force }
                        });
                        return true;
                    }

                    // Don't retry on certain status codes
                    if (statusCode >= 400 && statusCode < 500 && statusCode != 429)
                    {
                        App.Logger.LogError($"API request failed with client error: {statusCode}");
                        return false;
                    }

                    // Wait before retry (exponential backoff)
                    if (attempt < maxRetries)
                    {
                        App.Logger.LogWarning($"API request failed, retrying (attempt {attempt + 1}/{maxRetries})",
                            new Dictionary<string, object> { { "statusCode", statusCode }, { "attempt", attempt } });

                        await Task.Delay(1000 * (int)Math.Pow(2, attempt - 1));
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // Authentication error
                    App.Logger.LogError("Authentication error during test submission", ex);
                    // Listed before the general catches, so this exception type ends submission at
                    // once on any attempt.
                    return false;
                }
                catch (Exception ex) when (attempt < maxRetries)
                {
                    // The filter matches only while attempts remain; on the last attempt the
                    // exception falls to the next catch and returns false.
                    App.Logger.LogWarning($"Network error, retrying (attempt {attempt + 1}/{maxRetries})",
                        new Dictionary<string, object> { { "error", ex.Message }, { "attempt", attempt } });

                    await Task.Delay(1000 * (int)Math.Pow(2, attempt - 1));
                }
                catch (Exception ex)
                {
                    App.Logger.LogError("Failed to submit test result after all retries", ex);
                    return false;
                }

                attempt++;
            }

            // Reached when the final attempt got a retryable status: 5xx or 429.
            return false;
        }

        private void UpdateTestResultUI(FirmwareTestResult result)
        {
            // Content is set to the result itself, so the chosen DataTemplate binds directly to
            // its properties.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
            {
                var templateKey = result.Success ? "SuccessTemplate" : "ErrorTemplate";

                SuccessContent = new ContentControl();
                // Both "SuccessTemplate" and "ErrorTemplate" must exist in this control's
                // Resources; the cast expects a DataTemplate.
                SuccessContent.ContentTemplate = (DataTemplate)Resources[templateKey];
                SuccessContent.Content = result;

                TestContainer.Children.Clear();
                TestContainer.Children.Add(SuccessContent);
            });
        }

        private void ShowOfflinePopup()
        {
            // Enqueued because this is called from async code after awaits and from catch blocks.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
            {
                OfflinePopup.IsOpen = true;
            });
        }

        #endregion
    }
}

/*
 * Immutable outcome of one tool run: Success, the captured stdout in Result (empty on failure and
 * for uploads), and ErrorMessage holding the failure reason.
 */
namespace X3FTester.Firmware.McuMgr
{
    public class FirmwareUpdateResult
    {
        public bool Success {
            get;
        }
        public string Result {
            get;
        }
        public string ErrorMessage {
            get;
        }

        public FirmwareUpdateResult(bool success, string result, string errorMessage)
        {
            Success = success;
            Result = result;
            ErrorMessage = errorMessage;
        }
    }
}

/*
 * Holds one upload progress reading as five strings, speed, percent, completed, total and time,
 * assigned in the constructor and left settable, with no parsing or unit conversion of its own.
 */
namespace X3FTester.Firmware.McuMgr
{
    public class FirmwareUploadProgress
    {
        public string Speed { get; set; }
        public string Percent { get; set; }
        public string Completed { get; set; }
        public string Total { get; set; }
        public string Time { get; set; }

        public FirmwareUploadProgress(string speed, string percent, string completed,
            string total, string time)
        {
            this.Speed = speed;
            this.Percent = percent;
            this.Completed = completed;
            this.Total = total;
            this.Time = time;
        }
    }
}

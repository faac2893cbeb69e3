/*
 * Holds one flash slot's details as read from the tool's image list: version text, bootable,
 * active and confirmed flags, and the image hash that test and confirm commands take.
 */
namespace X3FTester.Firmware.McuMgr
{
    public class FirmwareImage
    {
        public string Version { get; set; }
        public bool Bootable { get; set; }
        public bool Active { get; set; }
        public bool Confirmed { get; set; }
        public string Hash { get; set; }

        public FirmwareImage(string version, bool bootable, bool active, bool confirmed, string hash)
        {
            Version = version;
            Bootable = bootable;
            Active = active;
            Confirmed = confirmed;
            Hash = hash;
        }

    }
}

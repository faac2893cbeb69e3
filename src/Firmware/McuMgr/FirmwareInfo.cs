/*
 * Pairs the two flash slots from one image list and reports the version of whichever slot is
 * active.
 */
namespace X3FTester.Firmware.McuMgr
{
    public class FirmwareInfo
    {
        public FirmwareImage Slot0 { get; set; }
        public FirmwareImage Slot1 { get; set; }
        public FirmwareInfo(FirmwareImage slot0, FirmwareImage slot1)
        {
            Slot0 = slot0;
            Slot1 = slot1;
        }

        public string GetActiveVersion()
        {
            // Slot 0 wins if both are flagged active; Slot0 is always dereferenced and Slot1
            // whenever slot 0 is inactive, so a null slot reached here throws.
            if (Slot0.Active)
            {
                return Slot0.Version;
            }
            else if (Slot1.Active)
            {
                return Slot1.Version;
            }

            return null; // no active image found
        }
    }
}

/*
 * Parses image-list text into two FirmwareImage records by locating each slot header and reading
 * the key lines after it.
 */
using System.Linq;

namespace X3FTester.Firmware.McuMgr
{
    public static class FirmwareParser
    {
        public static FirmwareInfo ParseFirmwareInfo(string text)
        {
            var slot0Info = ParseFirmwareImage(text, "slot=0");
            var slot1Info = ParseFirmwareImage(text, "slot=1");

            return new FirmwareInfo(slot0Info, slot1Info);
        }

        private static FirmwareImage ParseFirmwareImage(string text, string slot)
        {
            // Takes the text after the last slot header line; for slot 0 that piece also runs on
            // through slot 1's lines, but the first match of each key still comes from slot 0
            // because its lines appear first.
            var lastSection = text
                .Split(new[] { slot + "\r\n", slot + "\n" }, System.StringSplitOptions.RemoveEmptyEntries)
                .LastOrDefault();
            // Split returns the whole text when the header is absent, so the Contains check is
            // what yields null for a missing slot.
            if (lastSection == null || !text.Contains(slot)) return null;

            var lines = lastSection.Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);

            var versionLine = lines.FirstOrDefault(l => l.TrimStart().StartsWith("version: "));
            if (versionLine == null) throw new System.ArgumentException("Missing version line for firmware image in slot " + slot);
            var version = versionLine.TrimStart().Substring("version: ".Length).TrimEnd();

            // A missing bootable or hash line makes First throw.
            var bootable = bool.Parse(lines.First(l => l.TrimStart().StartsWith("bootable: ")).TrimStart().Substring("bootable: ".Length).TrimEnd());

            (bool active, bool confirmed) = ParseFlags(lines.FirstOrDefault(l => l.TrimStart().StartsWith("flags: "))?.TrimStart());

            var hash = lines.First(l => l.TrimStart().StartsWith("hash: ")).TrimStart().Substring("hash: ".Length).TrimEnd();

            return new FirmwareImage(version, bootable, active, confirmed, hash);
        }

        /// <summary>
        /// Takes the whole trimmed line, e.g. flags: active confirmed splits into flags:, active
        /// and confirmed, giving (true, true); a missing flags line gives (false, false).
        /// </summary>
        private static (bool, bool) ParseFlags(string flags)
        {
            if (flags == null) return (false, false);

            var flagList = flags.Split(' ');

            bool isActive = flagList.Contains("active");
            bool isConfirmed = flagList.Contains("confirmed");

            return (isActive, isConfirmed);
        }
    }
}

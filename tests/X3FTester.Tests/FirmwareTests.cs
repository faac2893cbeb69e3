/*
 * Tests check how the app reads the mcumgr tool's "image list" text and how the McuMgr wrapper
 * answers arguments it refuses. FirmwareParser turns the listing into a Slot0 and a Slot1 entry
 * with version, flags and hash. Each McuMgr call returns a result whose ErrorMessage says why it
 * failed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using X3FTester.Firmware.McuMgr;
using Xunit;

namespace X3FTester.Tests;

public class FirmwareTests
{
    // "image list" after an upload has been tested and the bar reset into it.
    private const string ImageList =
        "Images:\n" +
        " image=0 slot=0\n" +
        "    version: 1.2.0\n" +
        "    bootable: true\n" +
        "    flags: active\n" +
        "    hash: 5f0c2ad6e3b1f8a94c7d20e1b6a3f5c9d8e7a6b5c4d3e2f1a0b9c8d7e6f5a4b3\n" +
        " image=0 slot=1\n" +
        "    version: 1.0.0\n" +
        "    bootable: true\n" +
        "    flags: confirmed\n" +
        "    hash: 0a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f9\n" +
        "Split status: N/A (0)\n";

    [Fact]
    public void ParsesBothSlotsOfTheImageList()
    {
        // The listing is given CRLF line endings here and plain LF further down, so the parser
        // must accept both.
        var info = FirmwareParser.ParseFirmwareInfo(ImageList.Replace("\n", "\r\n"));

        Assert.Equal("1.2.0", info.Slot0.Version);
        Assert.True(info.Slot0.Active);
        Assert.False(info.Slot0.Confirmed);
        Assert.Equal("5f0c2ad6e3b1f8a94c7d20e1b6a3f5c9d8e7a6b5c4d3e2f1a0b9c8d7e6f5a4b3", info.Slot0.Hash);
        Assert.Equal("1.0.0", info.Slot1.Version);
        Assert.False(info.Slot1.Active);
        Assert.True(info.Slot1.Confirmed);
        Assert.Equal("0a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f9", info.Slot1.Hash);
        Assert.Equal("1.2.0", info.GetActiveVersion());

        // The same bar before the reset: the active image is the one in slot 1.
        var swapped = FirmwareParser.ParseFirmwareInfo(ImageList.Replace("flags: active", "flags: pending")
            .Replace("flags: confirmed", "flags: active confirmed"));
        // GetActiveVersion follows the active flag, not the slot number: with slot 1 flagged
        // "active confirmed" it gives 1.0.0.
        Assert.Equal("1.0.0", swapped.GetActiveVersion());

        // A bar with a single image lists no slot 1.
        var single = FirmwareParser.ParseFirmwareInfo(ImageList.Substring(0, ImageList.IndexOf(" image=0 slot=1")) +
            "Split status: N/A (0)\n");
        Assert.Equal("1.2.0", single.Slot0.Version);
        // With no " image=0 slot=1" block in the text, Slot1 is left null rather than filled with
        // empty values.
        Assert.Null(single.Slot1);
    }

    [Fact]
    public void ASlotWithoutAVersionIsRejected()
    {
        // Only slot 1's version line is removed, so slot 0 is still complete and the exception can
        // only come from slot 1.
        var list = ImageList.Replace("    version: 1.0.0\n", "");

        Assert.Throws<ArgumentException>(() => FirmwareParser.ParseFirmwareInfo(list));
    }

    [Fact]
    public async Task RefusesWhatItCannotHandTheTool()
    {
        var mcuMgr = new McuMgr("COM3");

        // A hash with a semicolon and command text, and a version string in place of a hash, must
        // both come back as "Invalid image hash".
        Assert.Equal("Invalid image hash", (await mcuMgr.markForTest("5f0c; reset")).ErrorMessage);
        Assert.Equal("Invalid image hash", (await mcuMgr.confirmUpdateAsync("v1.2.0")).ErrorMessage);
        // The path is built from a fresh GUID in the temp folder, so no file exists there.
        var upload = await mcuMgr.updateFirmwareAsync(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin"), _ => { });
        Assert.False(upload.Success);
        Assert.Equal("Firmware Update File not found", upload.ErrorMessage);
    }
}

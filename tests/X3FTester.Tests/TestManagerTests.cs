using System.Threading.Tasks;
using X3FTester.ManageDevice;
using Xunit;

namespace X3FTester.Tests;

/// <summary>
/// The force test over a pseudo-terminal; tests/run preloads stubs/modemlines.c so that the port
/// opens with DTR and RTS as on a bar.
/// </summary>
public class TestManagerTests
{
    private static async Task<FirmwareTestResult> RunTest(params string[] answer)
    {
        using var bar = new PseudoTerminal();
        var test = new TestManager().TestDevice(bar.SlavePath);
        if (answer.Length > 0)
            await bar.AnswerAsync("start_test", answer);
        return await test;
    }

    public static TheoryData<string[], bool, string, double, string> Answers => new()
    {
        // In range.
        { new[] { "{\"Result\":{\"Force\":7500.5,\"Address\":\"C4:7F:51:0A:12:34\"}}" },
            true, "C4:7F:51:0A:12:34", 7500.5, "" },
        // The range's own bounds are inside it.
        { new[] { "{\"Result\":{\"Force\":6000,\"Address\":\"C4:7F:51:0A:12:34\"}}" },
            true, "C4:7F:51:0A:12:34", 6000, "" },
        // Out of range.
        { new[] { "{\"Result\":{\"Force\":9000.5,\"Address\":\"C4:7F:51:0A:12:34\"}}" },
            false, "C4:7F:51:0A:12:34", 9000.5,
            "The measured force 9000.5 was outside the expected range. 6000 <= force <= 9000" },
        // Boot chatter before the answer is passed over.
        { new[] { "boot: loading image 0", "calibrating load cell", "{\"Result\":{\"Force\":8000,\"Address\":\"AB\"}}" },
            true, "AB", 8000, "" },
        { new[] { "{\"Error\":\"Load cell not responding\",\"Address\":\"C4:7F:51:0A:12:34\"}" },
            false, "C4:7F:51:0A:12:34", 0, "Load cell not responding" },
    };

    [Theory]
    [MemberData(nameof(Answers))]
    public async Task ReadsTheBarsAnswer(string[] answer, bool success, string deviceId, double force, string error)
    {
        var result = await RunTest(answer);

        Assert.Equal(success, result.Success);
        Assert.Equal(deviceId, result.DeviceId);
        Assert.Equal(force, result.Force);
        Assert.Equal(error, result.Error);
    }

    [Fact]
    public async Task ABrokenResultLineKeepsTheAddress()
    {
        // Cut off mid-line, as when the bar resets while it answers.
        var result = await RunTest("{\"Result\":{\"Address\":\"C4:7F:51:0A:12:34\",\"Force\":75");

        Assert.False(result.Success);
        Assert.Equal("C4:7F:51:0A:12:34", result.DeviceId);
        Assert.StartsWith("Invalid response from device", result.Error);
    }

    [Fact]
    public async Task ASilentBarTimesOut()
    {
        var result = await RunTest();

        Assert.False(result.Success);
        Assert.Equal("Connection timed out.", result.Error);
    }
}

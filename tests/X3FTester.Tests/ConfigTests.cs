using Xunit;

namespace X3FTester.Tests;

public class ConfigTests
{
    [Fact]
    public void LoadsEverySettingFromTheShippedFile()
    {
        // App's constructor builds Config before any window opens, so a missing key stops the app.
        var config = new Config();

        Assert.NotEmpty(config.Environment);
        Assert.NotEmpty(config.ApiEndpoint);
        Assert.NotEmpty(config.Auth0Domain);
        Assert.NotEmpty(config.Auth0ClientId);
        Assert.NotEmpty(config.Auth0Audience);
    }
}

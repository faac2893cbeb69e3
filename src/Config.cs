/*
 * Loads settings from appsettings.json in the app's base directory when the class is built. It
 * throws FileNotFoundException if the file is absent, and GetProperty throws if a required key is
 * missing.
 */
using System;
using System.IO;
using System.Text.Json;

namespace X3FTester;

public class Config
{
    public string Environment { get; private set; }
    public string ApiEndpoint { get; private set; }
    public string Auth0Domain { get; private set; }
    public string Auth0ClientId { get; private set; }
    public string Auth0Audience { get; private set; }

    public Config()
    {
        var appSettingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

        if (!File.Exists(appSettingsPath))
        {
            throw new FileNotFoundException($"Configuration file not found: {appSettingsPath}");
        }

        using var stream = File.OpenRead(appSettingsPath);
        var settings = JsonSerializer.Deserialize<JsonElement>(stream);

        // The ! only silences nullability warnings; a JSON null value still leaves the property
        // null.
        Environment = settings.GetProperty("Environment").GetString()!;
        ApiEndpoint = settings.GetProperty("ApiEndpoint").GetString()!;

        var auth0 = settings.GetProperty("Auth0");
        Auth0Domain = auth0.GetProperty("Domain").GetString()!;
        Auth0ClientId = auth0.GetProperty("ClientId").GetString()!;
        Auth0Audience = auth0.GetProperty("Audience").GetString()!;
    }
}

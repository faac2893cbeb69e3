/*
 * Returns the app version as Major.Minor.Build.Revision from the package identity.
 */
using System;

namespace X3FTester;

internal static class VersionHelper
{
    internal static string GetAppVersion()
    {
        try
        {
            Windows.ApplicationModel.PackageVersion version = Windows.ApplicationModel.Package.Current.Id.Version;
            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }
        catch
        {
            // Any failure reading the package identity falls back to the assembly version, or to
            // 1.0.0 if the assembly has none.
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
        }
    }
}

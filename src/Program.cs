using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using Microsoft.Windows.AppLifecycle;

namespace X3FTester;

public class Program
{
    #region Package Detection
    // https://learn.microsoft.com/en-us/windows/apps/windows-app-sdk/migrate-to-windows-app-sdk/non-packaged
    
    private const int APPMODEL_ERROR_NO_PACKAGE = 15700;
    /// <summary>
    /// With a zero length and no buffer, a packaged process gets this code because its name cannot
    /// fit.
    /// </summary>
    private const int ERROR_INSUFFICIENT_BUFFER = 122;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, nint packageFullName);

    private static bool IsRunningPackaged()
    {
        var length = 0;
        var result = GetCurrentPackageFullName(ref length, IntPtr.Zero);

        // return value 15700L (APPMODEL_ERROR_NO_PACKAGE) means not running packaged
        // return value 122L (ERROR_INSUFFICIENT_BUFFER) means running packaged
        if (result == APPMODEL_ERROR_NO_PACKAGE)
            return false;

        // Any other result also counts as not packaged.
        return result == ERROR_INSUFFICIENT_BUFFER;
    }
    #endregion

    /// <summary>
    /// The WinUI XAML thread must be a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // Enable Windows App Runtime support if the app is not running in a packaged context
        var isPackaged = IsRunningPackaged();
        if (!isPackaged)
            Bootstrap.Initialize(0x00010006);

        // Windows starts a new process for the sign-in link. It hands its activation to the
        // instance that is already running, whose login waits for it, and starts no UI.
        var mainInstance = AppInstance.FindOrRegisterForKey("main");
        if (!mainInstance.IsCurrent)
        {
            var activationArgs = AppInstance.GetCurrent().GetActivatedEventArgs();
            Task.Run(() => mainInstance.RedirectActivationToAsync(activationArgs).AsTask()).Wait();

            if (!isPackaged) Bootstrap.Shutdown();
            return;
        }

        // Start blocks until the app exits, so the Bootstrap shutdown below runs only after the UI
        // has closed.
        Application.Start((p) =>
        {
            // Set before App is created so awaits in app code resume on the UI dispatcher thread.
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });

        // Dispose of the dynamic dependency
        if (!isPackaged) Bootstrap.Shutdown();
    }
}

/*
 * Starts the app and routes OAuth sign-in links that arrive through Windows protocol activation.
 * The constructor builds the shared Config and then the services, which depend on it, and exposes
 * them as static properties for every page to use. At launch the app either handles a protocol
 * link or opens the window and chooses the login or main page from the stored sign-in state. Links
 * that arrive later are marshalled onto the window's dispatcher. Each callback's code and state
 * are passed to subscribers of AuthCodeReceived.
 */
using Microsoft.UI.Xaml;
using System;

namespace X3FTester;

public partial class App : Application
{
    private MainWindow? _window;

    /// <summary>Fired when an OAuth callback URI is received via the activation pipeline.</summary>
    public static event Action<string, string?>? AuthCodeReceived;

    public static Config Config { get; private set; }
    public static Services.TokenStorage TokenStorage { get; private set; }
    public static Services.AuthService AuthService { get; private set; }
    public static Services.ApiClient ApiClient { get; private set; }
    public static Services.LoggingService Logger { get; private set; }

    public App()
    {
        // Config must exist first, because the Sentry setup and all services read it; its
        // constructor throws if the settings file is missing.
        Config = new Config();

        Sentry.SentrySdk.Init(options =>
        {
            options.Dsn = "https://examplePublicKey@o0.ingest.sentry.io/0";
            options.Environment = Config.Environment;
            options.Release = VersionHelper.GetAppVersion();
            options.AutoSessionTracking = true;
            options.IsGlobalModeEnabled = true;
        });

        TokenStorage = new Services.TokenStorage();
        AuthService = new Services.AuthService(Config, TokenStorage);
        ApiClient = new Services.ApiClient(Config, AuthService, TokenStorage);
        Logger = new Services.LoggingService();

        InitializeComponent();

        // Reports any unhandled UI exception and marks it handled, so the app keeps running
        // instead of closing.
        UnhandledException += OnUnhandledException;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var activationArgs = Microsoft.Windows.AppLifecycle.AppInstance
            .GetCurrent().GetActivatedEventArgs();
        // Later activations, such as the sign-in link redirected by a second process, arrive here.
        Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent().Activated += OnActivated;
        if (activationArgs.Kind == Microsoft.Windows.AppLifecycle.ExtendedActivationKind.Protocol)
        {
            var protocolArgs = activationArgs.Data
                as Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs;
            if (protocolArgs != null)
            {
                HandleProtocolActivation(protocolArgs.Uri);
                // The window is not created here, because HandleProtocolActivation creates one
                // when none exists, so no second window is opened.
                return;
            }
        }

        _window = new MainWindow();
        _window.Activate();

        // Check if already authenticated
        if (AuthService.IsAuthenticated())
        {
            var tokens = AuthService.GetCurrentTokens();
            if (tokens != null)
            {
                // Tags later error reports with the signed-in user.
                Sentry.SentrySdk.ConfigureScope(scope =>
                {
                    scope.User = new Sentry.SentryUser { Id = tokens.UserId };
                });
            }
            _window.NavigateToMain();
        }
        else
        {
            _window.NavigateToLogin();
        }
    }

    /// <summary>
    /// Raised off the UI thread, so the link is handled on the window's dispatcher.
    /// </summary>
    private void OnActivated(object? sender, Microsoft.Windows.AppLifecycle.AppActivationArguments args)
    {
        if (args.Kind == Microsoft.Windows.AppLifecycle.ExtendedActivationKind.Protocol
            && args.Data is Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs protocolArgs)
        {
            // TryEnqueue needs a window, because the dispatcher queue belongs to it.
            _window?.DispatcherQueue.TryEnqueue(() => HandleProtocolActivation(protocolArgs.Uri));
        }
    }

    private void HandleProtocolActivation(Uri uri)
    {
        // Only the "callback" host is parsed; any other link just makes sure a window exists.
        if (uri.Host == "callback")
        {
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            var code = query["code"];
            var error = query["error"];
            var state = query["state"];

            // A code takes priority over an error: for "?code=abc&state=s1", subscribers receive
            // ("abc", "s1"). With only an error, they receive a null code. With neither, no event
            // is raised.
            if (!string.IsNullOrEmpty(code))
                AuthCodeReceived?.Invoke(code, state);
            else if (!string.IsNullOrEmpty(error))
                AuthCodeReceived?.Invoke(null!, state);
        }

        // This is reached on a protocol launch, where OnLaunched returned before creating a
        // window. Unlike OnLaunched, it does not set the Sentry user.
        if (_window == null)
        {
            _window = new MainWindow();
            _window.Activate();

            if (AuthService.IsAuthenticated())
                _window.NavigateToMain();
            else
                _window.NavigateToLogin();
        }
    }

    private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        Sentry.SentrySdk.CaptureException(e.Exception);
        e.Handled = true;
    }
}

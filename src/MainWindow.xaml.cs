/*
 * Hosts the pages in RootFrame and switches between login and main as sign-in state changes. Each
 * navigation creates a new page and subscribes to its event, replacing the previous page. The
 * Sentry user is set on login and cleared on logout.
 */
using System.Resources;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.Resources;
using WinRT.Interop;

using Sentry;
using X3FTester.Services;

namespace X3FTester;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        this.InitializeComponent();
        // AppWindow.Resize takes a size in physical pixels.
        AppWindow.Resize(new Windows.Graphics.SizeInt32(2000, 1000));
    }

    public void NavigateToLogin()
    {
        var loginPage = new LoginPage();
        loginPage.LoginSucceeded += OnLoginSucceeded;
        RootFrame.Content = loginPage;
    }

    public void NavigateToMain()
    {
        var mainPage = new MainPage();
        mainPage.LogoutRequested += OnLogoutRequested;
        RootFrame.Content = mainPage;
    }

    private void OnLoginSucceeded(StoredTokens tokens)
    {
        SentrySdk.ConfigureScope(scope =>
        {
            scope.User = new SentryUser { Id = tokens.UserId };
        });

        NavigateToMain();
    }

    private void OnLogoutRequested()
    {
        SentrySdk.ConfigureScope(scope =>
        {
            // Clearing the user stops later reports from being linked to the signed-out account.
            scope.User = null;
        });

        NavigateToLogin();
    }
}

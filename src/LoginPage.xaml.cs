/*
 * Runs the sign-in flow through App.AuthService and shows a loading, error or sign-in state. On
 * success it tags Sentry with the user and raises LoginSucceeded for the window to navigate. Both
 * buttons use the same login routine.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;
using X3FTester.Services;

namespace X3FTester;

public sealed partial class LoginPage : Page
{
    public event Action<StoredTokens>? LoginSucceeded;

    public LoginPage()
    {
        InitializeComponent();
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        await PerformLoginAsync();
    }

    private async void TryAgainButton_Click(object sender, RoutedEventArgs e)
    {
        await PerformLoginAsync();
    }

    private async Task PerformLoginAsync()
    {
        // Hides the button while the login runs, so it cannot be pressed twice.
        SignInButton.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        LoadingPanel.Visibility = Visibility.Visible;

        try
        {
            var result = await App.AuthService.LoginAsync();

            if (result.Success)
            {
                Sentry.SentrySdk.ConfigureScope(scope =>
                {
                    scope.User = new Sentry.SentryUser { Id = result.Tokens!.UserId };
                });

                // Tokens is assumed non-null whenever Success is true.
                LoginSucceeded?.Invoke(result.Tokens!);
            }
            else
            {
                ShowError(result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            Sentry.SentrySdk.CaptureException(ex);
            ShowError("An unexpected error occurred. Please try again.");
        }
    }

    private void ShowError(string message)
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
        // After a failure the sign-in button stays hidden, leaving the error panel as the only
        // retry path.
        SignInButton.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Visible;
        ErrorMessage.Text = message;
    }
}

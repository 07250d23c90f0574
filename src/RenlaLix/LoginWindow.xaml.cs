/*
 * Drives the sign-in window. On load it builds the controller from the stored API options and
 * checks a remembered session token, going straight to the hand-off when that token still
 * validates; otherwise the user signs in with email and password. Both successful paths end in
 * HandOffAsync, which asks for a launch token, stores it, starts the downloader from this
 * program's folder with the token as an argument and closes the window. Failures after a server
 * call go back through SetBusy(false, ...) so the button is usable again.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace RenlaLix;

public partial class LoginWindow : Window
{
    private LoginController? controller;

    public LoginWindow()
    {
        InitializeComponent();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // If the options cannot be loaded, the button stays disabled and the controller stays
            // null for the life of the window, which is why the click handler returns early on
            // null.
            controller = new LoginController(new HttpAuthenticationService(AuthenticationApiOptions.Load()));
        }
        catch (Exception ex)
        {
            SignInButton.IsEnabled = false;
            MessageText.Text = ex.Message;
            return;
        }

        // A remembered session that is still valid goes straight to the hand-off.
        string? remembered = SessionStore.Load();
        if (remembered is null)
        {
            return;
        }

        SetBusy(true, "Checking your saved session...");
        var result = await controller.ValidateSessionAsync(remembered);
        if (result.Ok && !string.IsNullOrEmpty(result.SessionToken))
        {
            await HandOffAsync(result.SessionToken);
            return;
        }

        // A remembered token that fails validation is deleted so the next start does not try it
        // again. The server's message is shown when it gave one.
        SessionStore.Clear();
        SetBusy(false, result.Message ?? "Please sign in again.");
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null)
        {
            return;
        }

        // These local checks run before any busy state or network call, so an invalid entry leaves
        // the button enabled.
        string? error = LoginController.Validate(EmailBox.Text, PasswordBox.Password);
        if (error is not null)
        {
            MessageText.Text = error;
            return;
        }

        bool rememberMe = RememberMeBox.IsChecked == true;
        SetBusy(true, "Signing in...");
        var result = await controller.AuthenticateAsync(EmailBox.Text, PasswordBox.Password, rememberMe);
        if (!result.Ok || string.IsNullOrEmpty(result.SessionToken))
        {
            SetBusy(false, result.Message ?? "Sign-in failed.");
            return;
        }

        // Signing in without remember-me also removes a token saved earlier, so the next start
        // asks for sign-in again.
        if (rememberMe)
        {
            SessionStore.Save(result.SessionToken);
        }
        else
        {
            SessionStore.Clear();
        }

        await HandOffAsync(result.SessionToken);
    }

    /// <summary>
    /// Leaves a launch token in the gate file and starts FacebookDownloader with it.
    /// </summary>
    private async Task HandOffAsync(string sessionToken)
    {
        // Both callers reach this line only after the controller has been set, which is what the
        // null-forgiving operator relies on.
        var launch = await controller!.CreateLaunchTokenAsync(sessionToken);
        if (!launch.Ok || string.IsNullOrEmpty(launch.Token))
        {
            SetBusy(false, launch.Message ?? "The downloader could not be unlocked.");
            return;
        }

        // The token goes both into the gate store and onto the command line. It is stored before
        // Process.Start and stays stored if the start fails.
        LaunchGateStore.Save(launch.Token);
        try
        {
            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "FacebookDownloader.exe"))
            {
                WorkingDirectory = AppContext.BaseDirectory
            };
            startInfo.ArgumentList.Add("--launch-token");
            startInfo.ArgumentList.Add(launch.Token);
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            SetBusy(false, "FacebookDownloader could not be started: " + ex.Message);
            return;
        }

        // The window closes only after the process has started; every earlier failure leaves it
        // open with the button enabled.
        Close();
    }

    private void SetBusy(bool busy, string message)
    {
        SignInButton.IsEnabled = !busy;
        MessageText.Text = message;
    }
}

/*
 * Signs the user in through Auth0 and refreshes tokens, showing the login page in a WebView2
 * browser inside its own WPF window. Both SignIn and RefreshToken reach the service through the
 * Client property, which builds a fresh client on every access. That client's browser comes from
 * CreateBrowser, which keeps WebView2 user data under the local application-data folder. It also
 * supplies a factory that makes the login window and fits it to the application's main window.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using Auth0.OidcClient;
using IdentityModel.OidcClient;
using Gardezo.UnifyShared.Interfaces;
using Gardezo.UnifyShared;

namespace Gardezo.UnifyWindows
{
    public class Authenticator : IAuthenticator
    {
        public event EventHandler<LoginResult>? SignedIn;

        /// <summary>
        /// Each read builds a new Auth0Client and a new browser, so no client state carries over
        /// between SignIn and RefreshToken calls.
        /// </summary>
        private Auth0Client Client
        {
            get => new Auth0Client(new Auth0ClientOptions
            {
                Domain = "login.example",
                ClientId = "YOUR_CLIENT_ID",
                Scope = "openid profile offline_access",
                EnableTelemetry = false,
                Browser = CreateBrowser(Strings.T("SigningIn")),
            });
        }

        public Task<LoginResult> SignIn()
        {
            // The "audience" entry is sent as an extra login parameter, so the tokens are issued
            // for that API.
            return Client.LoginAsync(new Dictionary<string, string> { ["audience"] = "http://api.example/unify", });
        }

        public Task<IdentityModel.OidcClient.Results.RefreshTokenResult> RefreshToken(string refreshToken)
        {
            return Client.RefreshTokenAsync(refreshToken);
        }

        private IdentityModel.OidcClient.Browser.IBrowser CreateBrowser(string title)
        {
            var userDataFolder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "Gardezo",
                "Unify");

            // The factory runs each time the browser needs a window. The userDataFolder keeps
            // WebView2 data such as cookies in one place across runs.
            return new WebView2Browser(() =>
            {
                var window = new Window
                {
                    Title = title,
                    Width = 350,
                    Height = 480,
                };

                // WPF makes the first window created the Application.MainWindow. If no main window
                // exists yet, this login window becomes it, and the else branch runs.
                if (window != Application.Current.MainWindow)
                {
                    window.Owner = Application.Current.MainWindow;
                    window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    window.Style = Application.Current.MainWindow.Style;
                }
                else
                {
                    // When the login window is itself the main window, it starts minimised and is
                    // kept off the taskbar.
                    window.WindowState = WindowState.Minimized;
                    window.ShowInTaskbar = false;
                }

                return window;
            }, userDataFolder);
        }
    }
}

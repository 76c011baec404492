/*
 * Signs a user in through Auth0 in an embedded WebView2 window, refreshes tokens, and checks
 * whether the network services can be reached. Every read of the private Client property builds a
 * new Auth0Client and browser from the constants, so no login state is kept between calls. SignIn
 * requests the configured audience and passes the LoginResult to SignedIn subscribers, who must
 * attach before calling it. CheckConnection is static and works without an instance.
 */
using Auth0.OidcClient;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Results;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Gardezo.UtilityCommon
{
    public class Authenticator
    {
        public const string AUTH0_DOMAIN = "identity.vendor.example";
        public const string AUTH0_CLIENT_ID = "YOUR_AUTH0_CLIENT_ID";
        public const string AUTH0_AUDIENCE = "http://www.vendor.example/api/unify";

        public Authenticator()
        {
        }

        private Auth0Client Client
        {
            get
            {
                // The offline_access scope asks the provider for a refresh token, which
                // RefreshToken later takes as input; telemetry is turned off.
                var options = new Auth0ClientOptions
                {
                    Domain = Authenticator.AUTH0_DOMAIN,
                    ClientId = Authenticator.AUTH0_CLIENT_ID,
                    Scope = "openid profile offline_access",
                    EnableTelemetry = false,
                    Browser = CreateBrowser("Signing in...")
                };
                return new Auth0Client(options);
            }
        }

        public static async Task<ConnectionResult> CheckConnection()
        {
            // The result moves up one stage per successful request, so a failed status or a
            // swallowed exception leaves the last stage reached. For example, a success from the
            // identity domain followed by a timeout on the second request returns
            // NimbusConnectionError.
            var result = ConnectionResult.Auth0ConnectionError;
            try
            {
                using (var client = new HttpClient())
                {
                    using (var response = await client.GetAsync(@"https://" + Authenticator.AUTH0_DOMAIN))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            result = ConnectionResult.NimbusConnectionError;
                            using (var response2 = await client.GetAsync(@"https://www.service.example/"))
                            {
                                if (response2.IsSuccessStatusCode)
                                {
                                    result = ConnectionResult.ConnectionOk;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        private static IBrowser CreateBrowser(string title)
        {
            var profilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Gardezo",
                "UtilityCommon");
            // The window is produced by a factory so the browser can create it when it needs one;
            // the title comes from the argument captured by the closure.
            Func<Form> windowFactory = delegate
            {
                var window = new Form
                {
                    Text = title,
                    StartPosition = FormStartPosition.CenterScreen,
                    Width = 350,
                    Height = 480,
                };

                return window;
            };
            return new WebView2Browser(windowFactory, profilePath);
        }

        public event EventHandler<LoginResult> SignedIn;

        public async Task<RefreshTokenResult> RefreshToken(string refreshToken)
        {
            RefreshTokenResult result = await Client.RefreshTokenAsync(refreshToken);

            return result;
        }

        public async Task SignIn()
        {
            var extraParameters = new Dictionary<string, string>
            {
                ["audience"] = Authenticator.AUTH0_AUDIENCE
            };
            var result = await Client.LoginAsync(extraParameters);

            // Raised even when the login failed, so handlers need to check LoginResult.IsError;
            // the null check avoids a NullReferenceException when nobody has subscribed.
            if (this.SignedIn != null)
                this.SignedIn(this, result);
        }
    }
}

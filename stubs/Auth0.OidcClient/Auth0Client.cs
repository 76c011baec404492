// Stand-in for Auth0.OidcClient, the identity provider's sign-in client, which is not served.
// Sign-in is an outside service that is not rebuilt here: every sign-in and token refresh is
// refused, and the browser is never opened.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
#if IDENTITYMODEL_OIDCCLIENT
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;
#else
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Results;
#endif

namespace Auth0.OidcClient
{
    public class Auth0ClientOptions
    {
        public string Domain { get; set; }
        public string ClientId { get; set; }
        public string Scope { get; set; }
        public bool EnableTelemetry { get; set; }
        public IBrowser Browser { get; set; }
    }

    public class Auth0Client
    {
        public const string Refused = "sign_in_unavailable";
        private const string RefusedDescription = "Sign-in is not available in this build.";

        public Auth0Client(Auth0ClientOptions options)
        {
        }

        public Task<LoginResult> LoginAsync(IDictionary<string, string> extraParameters = null, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(new LoginResult(Refused, RefusedDescription));
        }

        public Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(new RefreshTokenResult { Error = Refused, ErrorDescription = RefusedDescription });
        }
    }
}

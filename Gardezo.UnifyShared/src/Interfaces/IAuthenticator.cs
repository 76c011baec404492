using System.Threading.Tasks;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;

namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// The host's sign-in to the account service.
    /// </summary>
    public interface IAuthenticator
    {
        Task<LoginResult> SignIn();

        Task<RefreshTokenResult> RefreshToken(string refreshToken);
    }
}

/*
 * Enum with three members: two distinct connection errors and one success.
 */
namespace Gardezo.UtilityCommon
{
    public enum ConnectionResult
    {
        Auth0ConnectionError,
        NimbusConnectionError,
        ConnectionOk
    }
}

/*
 * Sends a PATCH request built from a URI and content through HttpClient.SendAsync, and returns the
 * response task.
 */
namespace Gardezo.Platform.Extensions;

public static class HttpClientExtensions
{
    public static Task<HttpResponseMessage> PatchAsync(this HttpClient client, string requestUri, HttpContent content) => 
        client.SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), requestUri) { Content = content });
}

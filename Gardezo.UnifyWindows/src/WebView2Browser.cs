/*
 * Runs an OIDC browser round trip inside an in-app WebView2 control. A window from the factory
 * hosts the control, which navigates to the start URL. The round trip completes when navigation
 * reaches the end URL or the window closes. A TaskCompletionSource connects the event handlers to
 * the awaited result.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using IdentityModel.OidcClient.Browser;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Gardezo.UnifyWindows;

/// <summary>
/// Shows the sign-in flow in a WebView2 hosted in a window.
/// </summary>
public class WebView2Browser : IBrowser
{
    private readonly Func<Window> _windowFactory;
    private readonly string _userDataFolder;

    public WebView2Browser(Func<Window> windowFactory, string userDataFolder)
    {
        _windowFactory = windowFactory;
        _userDataFolder = userDataFolder;
    }

    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
    {
        var tcs = new TaskCompletionSource<BrowserResult>();

        Window window = _windowFactory();

        var webView = new WebView2
        {
            CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = _userDataFolder
            }
        };

        webView.NavigationStarting += (object sender, CoreWebView2NavigationStartingEventArgs e) =>
        {
            // Any navigation whose URI begins with the end URL ends the flow, and the full URI is
            // returned as the response for the client to parse.
            if (e.Uri.StartsWith(options.EndUrl))
            {
                tcs.SetResult(new BrowserResult
                {
                    ResultType = BrowserResultType.Success,
                    Response = e.Uri
                });
                // Closing here also fires Closing, but the task is already complete there, so no
                // second result is set.
                window.Close();
            }
        };

        window.Closing += (object sender, CancelEventArgs e) =>
        {
            // A close by the user before the end URL is reached reports UserCancel.
            if (!tcs.Task.IsCompleted)
            {
                tcs.SetResult(new BrowserResult
                {
                    ResultType = BrowserResultType.UserCancel
                });
            }
        };

        window.Content = webView;
        window.Show();

        // CoreWebView2 is only available after this initialization completes, so navigation must
        // come after it.
        await webView.EnsureCoreWebView2Async(null, null);
        webView.CoreWebView2.Navigate(options.StartUrl);

        return await tcs.Task;
    }
}

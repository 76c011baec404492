using Duende.IdentityModel.OidcClient.Browser;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Gardezo.UtilityCommon
{
    public class WebView2Browser : IBrowser
    {
        readonly Func<Form> _formFactory;
        readonly string _userDataFolder;

        /// <summary>
        /// The form factory runs inside InvokeAsync, so the form is created on the thread that
        /// calls InvokeAsync. That thread must have a message loop.
        /// </summary>
        public WebView2Browser(Func<Form> formFactory, string userDataFolder)
        {
            _formFactory = formFactory;
            _userDataFolder = userDataFolder;
            // If creating this browser on a thread other than a thread with a message loop
            // this application will freeze. Therefor this browser must be regenerated on the thread you wish to call the browser on from an Invoke method
        }

        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            // The result comes from whichever happens first: reaching EndUrl, or the window
            // closing. The later path is skipped through the IsCompleted check.
            var tcs = new TaskCompletionSource<BrowserResult>();

            var window = _formFactory();

            var webView = new WebView2
            {
                Dock = DockStyle.Fill,
                CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = _userDataFolder
                }
            };

            webView.NavigationStarting += (_, e) => {
                // This is an ordinal prefix match. Navigation to EndUrl is not cancelled, and the
                // full URI, including the query and fragment, becomes the response.
                if (e.Uri.StartsWith(options.EndUrl))
                {
                    tcs.SetResult(new BrowserResult { ResultType = BrowserResultType.Success, Response = e.Uri.ToString() });
                    // Close raises Closing, but the task is already completed by then, so no
                    // UserCancel result is set.
                    window.Close();
                }
            };

            window.Closing += (_, e) => {
                if (!tcs.Task.IsCompleted)
                {
                    tcs.SetResult(new BrowserResult { ResultType = BrowserResultType.UserCancel });
                }
            };

            window.Controls.Add(webView);
            window.Show();

            // The CoreWebView2 object is null until this await finishes, so Navigate must come
            // after it.
            await webView.EnsureCoreWebView2Async();
            webView.CoreWebView2.Navigate(options.StartUrl);

            // The cancellationToken is never observed, so only closing the window or reaching
            // EndUrl completes this task.
            return await tcs.Task;
        }
    }
}

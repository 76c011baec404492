/*
 * Supplies the host services the shared app needs during tests and starts the app once for the
 * whole run. TestHost implements all thirteen host interfaces on one object. It answers each
 * request with an already completed task and records tracked events, alerts, played sounds and
 * sign-in attempts in thread-safe collections for tests to inspect. App.Start redirects the config
 * and home folders, initialises the model and the view with that one host, creates a blank user
 * state and waits for it to load. Parallel runs are turned off for the assembly, so tests share
 * the started app one at a time.
 */
using System.Collections.Concurrent;
using Gardezo.Platform;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Interfaces;
using Gardezo.UnifyShared.ViewModels;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnifyShared.Tests;

/// <summary>
/// The host side of the app as 032 hands it in: small implementations of the host interfaces.
/// Sign-in refuses (the sign-in service is a stand-in), dialogs answer as a user pressing Cancel,
/// and what the model reports is recorded.
/// </summary>
public sealed class TestHost : ILocator, IMemoryManager, IAuthenticator, ISentry, IAudio, IFileBrowser,
    IPopupper, IUriHandler, IFileSender, IFileViewer, IPermitter, ICamera, IDispatcher
{
    public ConcurrentQueue<string> Events { get; } = new();
    public ConcurrentQueue<string> Alerts { get; } = new();
    /// <summary>
    /// This is a field because Interlocked.Increment needs it by ref.
    /// </summary>
    public int SignInAttempts;

    public Task<Location> GetLocation(TimeSpan timeout) => Task.FromResult<Location>(null);
    public Task<Location> GetLastKnownLocation() => Task.FromResult<Location>(null);
    public event EventHandler LowMemory;

    public Task<LoginResult> SignIn()
    {
        Interlocked.Increment(ref SignInAttempts);
        // Each attempt fails with an access_denied result, so a model that signs in sees a refused
        // login rather than an exception.
        return Task.FromResult(new LoginResult("access_denied"));
    }

    public Task<RefreshTokenResult> RefreshToken(string refreshToken) =>
        Task.FromResult(new RefreshTokenResult { Error = "invalid_grant" });

    public void TrackEvent(string name) => Events.Enqueue(name);
    /// <summary>
    /// Errors are recorded as "error:" plus the message; a null exception gives "error:" alone.
    /// </summary>
    public void TrackError(Exception exception, IDictionary<string, string> extra = null) => Events.Enqueue("error:" + exception?.Message);

    public bool Playing => false;
    public ConcurrentQueue<string> Played { get; } = new();
    public void Play(string fileName, bool loop) => Played.Enqueue(fileName);
    public void Stop() { }
    public bool DynamicAudioSupported => false;
    public bool DynamicAudioPlaying => false;
    public void StartDynamicAudio() { }
    public void StopDynamicAudio() { }
    public void UpdateDynamicAudio(double freq_Hz, double amplitude) { }
    public void FadeOutDynamicAudio() { }

    public string SavePath;
    /// <summary>
    /// A null SavePath answers as a dialog closed without a file; a set one hands back that path.
    /// </summary>
    public Task<FileResult> SaveFile(FileRequest request) =>
        Task.FromResult<FileResult>(SavePath == null ? null : new PathFileResult(SavePath));
    public Task<FileResult> OpenFile(FileRequest request) => Task.FromResult<FileResult>(null);

    public Task Alert(string title, string message, string cancel) { Alerts.Enqueue(title + ": " + message); return Task.CompletedTask; }
    public Task<bool> Prompt(string title, string message, string accept, string cancel) => Task.FromResult(false);
    public Task<string> Action(string title, string cancel, string destruction, params string[] buttons) => Task.FromResult(cancel);
    public Task<string> PromptSingleLineTextInput(string title, string message, string accept, string cancel, Func<string, string> validator, string initialInput = "") => Task.FromResult<string>(null);

    public void OpenUri(Uri uri) { }
    public void Send(string type, string fileName, string title) { }
    public void View(string type, string fileName) { }

    public Task<bool> CheckAndRequestBluetoothDiscoveryPermission() => Task.FromResult(false);
    public Task<bool> CheckAndRequestBluetoothConnectionPermission() => Task.FromResult(false);
    public Task RequestBluetoothPermissionChange() => Task.CompletedTask;

    public Task<string> TakePhoto() => Task.FromResult<string>(null);
    public Task<string> ChoosePhoto() => Task.FromResult<string>(null);

    /// <summary>
    /// Both overloads run the work on the calling thread before returning. An exception from the
    /// work therefore throws out of Invoke instead of landing in the returned task.
    /// </summary>
    public Task Invoke(System.Action action) { action(); return Task.CompletedTask; }
    public Task<T> Invoke<T>(Func<T> func) => Task.FromResult(func());

    private sealed class PathFileResult : FileResult
    {
        private readonly string m_path;
        public PathFileResult(string path) { m_path = path; FileName = Path.GetFileName(path); Directory = Path.GetDirectoryName(path); }
        /// <summary>
        /// FileMode.Create truncates an existing file, so each save replaces whatever is at
        /// SavePath.
        /// </summary>
        public override Stream Open() => new FileStream(m_path, FileMode.Create, FileAccess.ReadWrite);
    }
}

/// <summary>
/// Starts the app once per test run, as the host does: InitModel then InitView, with the app's
/// data folders under a temporary folder.
/// </summary>
public static class App
{
    /// <summary>
    /// A new Guid per process keeps separate runs from sharing or clearing each other's folders.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "UnifySharedTests-" + Guid.NewGuid().ToString("N"));
    public static readonly TestHost Host = new();
    private static readonly object s_lock = new();

    public static void Start()
    {
        // The lock plus the IsViewInitialised check let every test class call Start: only the
        // first call initialises, and later ones return at once.
        lock (s_lock)
        {
            if (AppResources.IsViewInitialised)
                return;
            Directory.CreateDirectory(Root);
            // These are set before InitModel runs, so anything reading them during initialisation
            // finds folders under Root; only the home folder is created here.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
            Directory.CreateDirectory(Path.Combine(Root, "home"));
            AppResources.InitModel(Host, Host, Host, Host, Host, Host, "2.7.0", "test-device");
            AppResources.InitView(Host, Host, Host, Host, Host, Host, Host);

            // First run: the user makes a blank state from the state manager's quick-start options.
            var states = new StateManagerViewModel { StateTitle = "Site" };
            states.SelectedOption = states.QuickstartOptions.First(q => q.Type == StateManagerViewModel.StateTemplateType.Blank);
            // The path AddStateFromOptions returns becomes the user state database, and the loop
            // below waits for UserState to appear.
            AppResources.ConfigurationManager.ChangeUserStateDatabasePath(states.AddStateFromOptions());
            // Polls at most 200 × 25 ms = 5 s, then returns even if UserState is still null.
            for (int i = 0; i < 200 && AppResources.ConfigurationManager.UserState == null; i++)
                Thread.Sleep(25);
        }
    }
}

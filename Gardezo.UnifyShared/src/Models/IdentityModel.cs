/*
 * Holds the signed-in user's identity, entitlements and tokens as an observable view-model and
 * keeps them fresh from a web portal. Sign-in runs through SignIn or OnSignedIn, which store the
 * tokens and name from the login result and then call Update. Update refreshes the bearer token,
 * pulls the session user, features, permissions, app versions and per-device feature sets, and
 * reports connected devices back. While signed in, a one-minute timer repeats Update on the main
 * thread, and SignOut clears the stored identity and stops that timer. The shared HttpClient only
 * carries the bearer header once UpdateAccessToken has run, so the other portal calls depend on an
 * Update having happened first.
 */
using Gardezo.NimbusCommon.Models;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Data;
using Gardezo.UnifyShared.Enums;
using GalaSoft.MvvmLight;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Gardezo.Platform;
using System.Security.Claims;
using SystemTimers = System.Timers;
using System.Threading.Tasks;

namespace Gardezo.UnifyShared.Models
{
    /// <summary>
    /// Inherits ObservableObject, so each private setter goes through Set, which raises
    /// PropertyChanged only when the value differs. Many methods write the m_ fields directly
    /// instead, and then raise one RaisePropertyChanged("") for all properties at once.
    /// </summary>
    public class IdentityModel: ObservableObject
    {
        #region Enums
        /// <summary>
        /// State is recomputed from the access token at the end of every sign-in path and in the
        /// constructor: a non-empty token gives SignedIn and a null or empty one gives SignedOut.
        /// </summary>
        public enum IdentityState
        {
            // Signed In mean a previous known user has signed in.  You only get
            // revoked access to the data when signing out.  For the rest, it
            // get remain last know.
            SignedIn,

            // Signed Out means that this user has never signed in.  No user data
            // will be accessed by the app.
            SignedOut,

            // Signing in means that this user is requesting access but hasn't
            // gotten in yet.
            SigningIn
        }
        #endregion

        // Constants
        private const int DAYS_BEFORE_SIGNIN_EXPIRES = 31;
        /// <summary>
        /// A single client is shared by every portal call. UpdateAccessToken sets its default
        /// Authorization header, and GetUsers, DeleteUser, DeleteCompany, Update and
        /// DownloadPicture then reuse that header.
        /// </summary>
        private readonly System.Net.Http.HttpClient m_httpClient = new HttpClient();
        /// <summary>
        /// The interval is 60000 ms. The constructor attaches the Elapsed handler, the timer starts
        /// once the user is signed in, and SignOut stops it. Elapsed fires on a thread-pool thread,
        /// which is why the handler dispatches to the main thread.
        /// </summary>
        private readonly SystemTimers.Timer m_updateTimer = new SystemTimers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);

        #region Fields
        /// <summary>
        /// The constructor recomputes this value from the restored token, so this initial value
        /// only matters until the constructor finishes.
        /// </summary>
        private IdentityState m_state = IdentityState.SignedOut;
        private string m_accessToken;
        private string m_refreshToken;
        private int? m_userId;
        private string m_userName;
        private string m_fullName;
        private int? m_organisationId;
        private string m_organisationName;
        private string m_picture;
        /// <summary>
        /// Built from the portal's AvailableFeatures array. Feature names that don't parse into the
        /// enum are dropped.
        /// </summary>
        private ISet<Gardezo.NimbusCommon.Models.Feature> m_availableFeatures;
        /// <summary>
        /// Holds only the features whose flag in the portal's Features object is true.
        /// </summary>
        private ISet<Gardezo.NimbusCommon.Models.Feature> m_userFeatures;
        private ISet<Gardezo.NimbusCommon.Models.UserPermission> m_userPermissions;
        private ISet<Gardezo.NimbusCommon.Models.AppVersion> m_appVersions;
        /// <summary>
        /// Keyed by device serial number, taken from each entry of DeviceRegistrations.
        /// </summary>
        private Dictionary<string, ISet<Gardezo.NimbusCommon.Models.Feature>> m_devicePreviewFeatures;
        private Dictionary<string, ISet<Gardezo.NimbusCommon.Models.Feature>> m_devicePurchasedFeatures;
        /// <summary>
        /// UTC time of the last Update that got as far as parsing the portal data. A null value
        /// makes Update sign out, and a value older than DAYS_BEFORE_SIGNIN_EXPIRES also forces a
        /// sign-out.
        /// </summary>
        private DateTime? m_lastUpdate;
        #endregion

        /// <summary>
        /// Set once at construction and never changed afterwards, so it raises no change
        /// notification.
        /// </summary>
        public string Id { get; private set; }

        #region Properties
        public IdentityState State
        {
            get { return m_state; }
            private set { Set(ref m_state, value); }
        }

        public string AccessToken
        {
            get { return m_accessToken; }
            private set { Set(ref m_accessToken, value); }
        }

        public string RefreshToken
        {
            get { return m_refreshToken; }
            private set { Set(ref m_refreshToken, value); }
        }

        public int? UserId
        {
            get { return m_userId; }
            private set { Set(ref m_userId, value); }
        }

        public string UserName
        {
            get { return m_userName; }
            private set { Set(ref m_userName, value); }
        }

        public string FullName
        {
            get { return m_fullName; }
            private set { Set(ref m_fullName, value); }
        }
        public int? OrganisationId
        {
            get { return m_organisationId; }
            private set 
            { 
                Set(ref m_organisationId, value); 
            }
        }

        public string OrganisationName
        {
            get { return m_organisationName; }
            private set { Set(ref m_organisationName, value); }
        }

        public string Picture
        {
            get { return m_picture; }
            private set { Set(ref m_picture, value); }
        }

        public ISet<Gardezo.NimbusCommon.Models.Feature> AvailableFeatures
        {
            get { return m_availableFeatures; }
            private set { Set(ref m_availableFeatures, value); }
        }

        public ISet<Gardezo.NimbusCommon.Models.Feature> UserFeatures
        {
            get { return m_userFeatures; }
            private set { Set(ref m_userFeatures, value); }
        }
        
        public ISet<Gardezo.NimbusCommon.Models.UserPermission> UserPermissions
        {
            get { return m_userPermissions; }
            private set { Set(ref m_userPermissions, value); }
        }

        public ISet<Gardezo.NimbusCommon.Models.AppVersion> AppVersions
        {
            get { return m_appVersions; }
            private set { Set(ref m_appVersions, value); }
        }

        public Dictionary<string, ISet<Gardezo.NimbusCommon.Models.Feature>> DevicePreviewFeatures
        {
            get { return m_devicePreviewFeatures; }
            private set { Set(ref m_devicePreviewFeatures, value); }
        }

        public Dictionary<string, ISet<Gardezo.NimbusCommon.Models.Feature>> DevicePurchasedFeatures
        {
            get { return m_devicePurchasedFeatures; }
            private set { Set(ref m_devicePurchasedFeatures, value); }
        }

        public DateTime? LastUpdate
        {
            get { return m_lastUpdate; }
            private set { Set(ref m_lastUpdate, value); }
        }
        #endregion

        /// <summary>
        /// Creates a fresh, signed-out identity. With a null token State becomes SignedOut, and
        /// because userId is null SignOut(false) runs; in the SignedOut state it only stops the
        /// timer, so the timer is never started.
        /// </summary>
        public IdentityModel() : this(ConfigurationManager.NewId(),
                                      null,
                                      null,
                                      default(int?),
                                      "",
                                      "",
                                      default(int?), 
                                      "", 
                                      "", 
                                      null,
                                      null,
                                      null,
                                      new Dictionary<string, string>(),
                                      null,
                                      null,
                                      default(DateTime?))
                                      
        { }

        /// <summary>
        /// Restores an identity from stored values. The fields are assigned directly, so no
        /// PropertyChanged events fire during construction. Any null set or dictionary is replaced
        /// with an empty one, so the properties are non-null from then on.
        /// </summary>
        public IdentityModel(string id,
                             string accessToken,
                             string refreshToken,
                             int? userId,
                             string userName,
                             string fullName,
                             int? organisationId,
                             string organisationName,
                             string picture,
                             ISet<Gardezo.NimbusCommon.Models.Feature> availableFeatures,
                             ISet<Gardezo.NimbusCommon.Models.Feature> userFeatures,
                             ISet<Gardezo.NimbusCommon.Models.UserPermission> userPermissions,
                             Dictionary<string, string> appVersions,
                             Dictionary<string, ISet<Gardezo.NimbusCommon.Models.Feature>> devicePreviewFeatures,
                             Dictionary<string, ISet<Gardezo.NimbusCommon.Models.Feature>> devicePurchasedFeatures,
                             DateTime? lastUpdate)
        {
            Id = id;
            m_accessToken = accessToken;
            m_refreshToken = refreshToken;
            m_userId = userId;
            m_userName = userName;
            m_fullName = fullName;
            m_organisationId = organisationId;
            m_organisationName = organisationName;
            m_picture = picture;
            m_availableFeatures = availableFeatures ?? new HashSet<Gardezo.NimbusCommon.Models.Feature>();
            m_userFeatures = userFeatures ?? new HashSet<Gardezo.NimbusCommon.Models.Feature>();
            m_userPermissions= userPermissions ?? new HashSet<Gardezo.NimbusCommon.Models.UserPermission>();
            m_appVersions = new HashSet<Gardezo.NimbusCommon.Models.AppVersion>();
            if (appVersions != null)
            {
                // App versions arrive as a name to minimum-version map and get sequential ids in
                // enumeration order. For example, {"A":"1.2","B":"2.0"} becomes AppVersion 0 (A,
                // 1.2) and AppVersion 1 (B, 2.0).
                var appVersionIds = 0;
                foreach (var appVersion in appVersions)
                {
                    m_appVersions.Add(new Gardezo.NimbusCommon.Models.AppVersion
                    {
                        Id = appVersionIds++,
                        Name = appVersion.Key,
                        MinimumVersion = appVersion.Value,
                    });
                }
            }
            m_devicePreviewFeatures = devicePreviewFeatures ?? new Dictionary<string, ISet<Feature>>();
            m_devicePurchasedFeatures = devicePurchasedFeatures ?? new Dictionary<string, ISet<Feature>>();
            m_lastUpdate = lastUpdate;

            // Because of timing issues, we'll need to test stuff...
            State = string.IsNullOrEmpty(m_accessToken) ? IdentityState.SignedOut : IdentityState.SignedIn;
            // A stored token without a user or organisation id counts as incomplete. Because State
            // was just set to SignedIn, SignOut here wipes every field and sets SignedOut, so the
            // timer below never starts.
            if (userId == null || organisationId == null)
            {
                m_lastUpdate = null;
                this.SignOut(false);
            }

            // Timer setup.
            m_updateTimer.Elapsed += OnUpdateTimerElapsed;
            // A restored session refreshes right away rather than waiting a full minute. The
            // direct call passes null event arguments, which the handler never reads.
            if (State == IdentityState.SignedIn)
            {
                m_updateTimer.Start();
                OnUpdateTimerElapsed(this, null);
            }

            return;
        }

        /// <summary>
        /// Returns true only if the GET completes and the body parses as a JSON object. Any
        /// exception, from the network or from parsing, gives false. The HTTP status code itself is
        /// not checked.
        /// </summary>
        public async Task<bool> IsUnifyServerAvailable()
        {
            try
            {   
               HttpClient _httpClient = new HttpClient();
               var httpResponse = await _httpClient.GetAsync("https://www.portal.example/version");
               var content = await httpResponse.Content.ReadAsStringAsync();

               // get current version of server
               var j = JObject.Parse(content);
               var v = j.GetValue("version");

               return true;
            }
            catch 
            {
                return false;
            }
        }

        /// <summary>
        /// Drives an interactive sign-in. It shows SigningIn while it runs, bails out with an alert
        /// when the portal is unreachable, and otherwise hands the authenticator's LoginResult to
        /// OnSignedIn. Any exception goes to HandleSignInError, which signs out.
        /// </summary>
        public async Task SignIn()
        {
            try
            {
                State = IdentityState.SigningIn;

                // before attempting sign-in, first test if server is reachable
                bool isServerReachable = await IsUnifyServerAvailable();

                if(!isServerReachable)
                {
                    await AppResources.Popupper.Alert("SignInErrorTitle", "SignInErrorNoInternet", "Ok");
                    return;     
                }

                LoginResult loginResult = await AppResources.Authenticator.SignIn();
                await OnSignedIn(loginResult);
            }
            catch (Exception ex)
            {
                HandleSignInError(ex);
            }
            finally
            { 
                // The finally block also runs on the unreachable-server return. State therefore
                // falls back to SignedOut if there is no token, or to SignedIn if an earlier token
                // is still held.
                State = string.IsNullOrEmpty(m_accessToken) ? IdentityState.SignedOut : IdentityState.SignedIn;
            }
        }
        // 
        // This indcates a successful sign-in using an external authorization server.  
        //
        // In a Windows or Linux app, the sign-in can include a situation where the
        // authorization server calls back the application giving success or failure
        // information.  On Android, the implementation may involve some extra complexity
        // in that the authorization server might execute this callback in some other
        // thread context than the one that initiated the sign-in.
        //
        public async Task OnSignedIn(LoginResult loginResult)
        {
            try
            {
                AppResources.Sentry.TrackEvent("Identity.SignIn");
                State = IdentityState.SigningIn;

                // An error result is raised as an exception so the catch path below signs out. An
                // error text of exactly "UserCancel" is then ignored without a notification.
                if (loginResult.IsError) throw new Exception(loginResult.Error);

                // These fields are written without change events. The single
                // RaisePropertyChanged("") at the end of a successful Update publishes them.
                m_accessToken = loginResult.AccessToken;
                m_refreshToken = loginResult.RefreshToken;

                // Get name.
                m_userName = loginResult.User.FindFirst(c => c.Type == "name")?.Value;

                // Get picture.
                var pictureUriString = loginResult.User.FindFirst(c => c.Type == "picture")?.Value;
                // The download starts before Update and is only awaited afterwards, so the two run
                // concurrently. If the picture claim is missing, new Uri throws inside this task,
                // and the exception only surfaces when the task is awaited below.
                var downloadPicture = DownloadPicture(pictureUriString);

                // On failure Update calls SignOut itself when it has no m_lastUpdate, so the State
                // check that follows tells whether sign-in actually succeeded.
                await Update();

                // When Update has signed out, the picture task is left unawaited and the timer
                // stays stopped.
                if (State != IdentityState.SignedOut)
                {
                    m_updateTimer.Start();

                    try
                    {
                        await downloadPicture;
                    }
                    catch (Exception ex)
                    {
                        AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, true, "Unable to download user picture");
                    }
                }
            }
            catch (AggregateException ex)
            {
                // The wrapper is unwrapped to its first inner exception, so the "UserCancel"
                // message check and the notification both see the real cause.
                HandleSignInError(ex.Flatten().InnerExceptions.First());
            }
            catch (Exception ex)
            {
                HandleSignInError(ex);
            }
            finally
            { 
                State = string.IsNullOrEmpty(m_accessToken) ? IdentityState.SignedOut : IdentityState.SignedIn;
            }
        }

        /// <summary>
        /// Download the user's picture.
        /// </summary>
        /// <param name="pictureUriString"></param>
        private async Task DownloadPicture(string pictureUriString)
        {
            // Saves the file as "picture" in app storage, plus the extension of the URI path. For
            // example, a path ending in avatar.png gives picture.png, and a path with no extension
            // gives plain picture. FileMode.Create overwrites the previous file.
            var pictureUri = new Uri(pictureUriString);
            // A non-success status throws HttpRequestException before any file is touched.
            var response = (await m_httpClient.GetAsync(pictureUri)).EnsureSuccessStatusCode();
            var picture = Path.Combine(AppResources.AppStorageDirectory, "picture");
            var extension = Path.GetExtension(pictureUri.LocalPath);
            if (!string.IsNullOrEmpty(extension)) picture += extension;

            using (var fs = File.Open(picture, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                await response.Content.CopyToAsync(fs);
            }

            // Picture is set through the property setter only after the copy completes, so
            // bindings never see a half-written file.
            Picture = picture;
        }

        /// <summary>
        /// Signs out first, so tokens that OnSignedIn already stored are cleared. A cancelled
        /// sign-in then returns without a notification or tracking event.
        /// </summary>
        private void HandleSignInError(Exception ex)
        {
            SignOut(false);

            if (ex.Message == "UserCancel") return;

            AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false, "SignInErrorTitle");
            AppResources.Sentry.TrackEvent("Identity.SignInError.Exception");
        }

        // Set state to sigend Out and otherwise clear out store stuff.
        public void SignOut(bool userInitiated)
        {
            // Fields are written directly rather than through the setters, so that
            // RaisePropertyChanged("") sends one notification for all properties. This runs from
            // any state but SignedOut, and the timer is stopped in every state.
            if (State != IdentityState.SignedOut)
            {
                m_lastUpdate = null;
                m_accessToken = null;
                m_refreshToken = null;
                m_userId = null;
                m_userName = "";
                m_fullName = "";
                m_organisationId = null;
                m_organisationName = "";
                m_picture = "";
                m_availableFeatures = new HashSet<Gardezo.NimbusCommon.Models.Feature>();
                m_userFeatures = new HashSet<Gardezo.NimbusCommon.Models.Feature>();
                m_userPermissions = new HashSet<Gardezo.NimbusCommon.Models.UserPermission>();
                m_appVersions = new HashSet<Gardezo.NimbusCommon.Models.AppVersion>();
                m_devicePreviewFeatures = new Dictionary<string, ISet<Feature>>();
                m_devicePurchasedFeatures = new Dictionary<string, ISet<Feature>>();
                m_state = IdentityState.SignedOut;
                RaisePropertyChanged("");
            }

            if (userInitiated) AppResources.Sentry.TrackEvent("Identity.SignOut");

            m_updateTimer.Stop();
        }

        /// <summary>
        /// Reads the token's ValidTo, which is in UTC, and refreshes when less than 60 seconds
        /// remain. An already-expired token gives a negative difference and also refreshes. For
        /// example, ValidTo 12:00:30 at 12:00:00 leaves 30 s, which is under 60, so it refreshes.
        /// </summary>
        private async Task UpdateAccessToken()
        {
            var token = new JwtSecurityToken(m_accessToken);
            if (token.ValidTo - DateTime.UtcNow < TimeSpan.FromSeconds(60))
            {
                var r = await AppResources.Authenticator.RefreshToken(m_refreshToken);
                // A null value in the refresh result keeps the current token. The setters raise
                // change events, and the header line below reads the field they just updated.
                AccessToken = r.AccessToken ?? m_accessToken;
                RefreshToken = r.RefreshToken ?? m_refreshToken;
            }
            m_httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", m_accessToken);
        }

        // Get users.  This will fail if the identity isn't Unify Admin.
        public async Task<JObject> GetUsers()
        {
            // Uses whatever bearer header the shared client currently holds. A non-success status
            // throws, and the body is loaded as a single JSON object straight from the stream.
            var response = (await m_httpClient.GetAsync("https://www.portal.example/api/viewmodels/users")).EnsureSuccessStatusCode();
            using (var sr = new StreamReader(await response.Content.ReadAsStreamAsync()))
            using (var jr = new JsonTextReader(sr))
            {
                return JObject.Load(jr);
            }
        }

        // Delete the session user.
        public async Task DeleteUser()
        {
            // Sends a one-element patch array, [{"op":"delete","path":"/SessionUser"}]. A
            // non-success status throws. The local identity fields are not changed here.
            var op = new JObject(
                    new JProperty("op", "delete"),
                    new JProperty("path", "/SessionUser"));
            var content = new StringContent(new JArray(op).ToString(), Encoding.UTF8, "application/json");
            (await m_httpClient.PatchAsync("https://www.portal.example/api/viewmodels/users", content)).EnsureSuccessStatusCode();
        }

        // Delete the session user's organization.
        public async Task DeleteCompany()
        {
            // Same single-operation patch array with path /SessionUser/Organization, sent to the
            // settings view model. The local identity is left untouched.
            var op = new JObject(
                        new JProperty("op", "delete"),
                        new JProperty("path", "/SessionUser/Organization"));
            var content = new StringContent(new JArray(op).ToString(), Encoding.UTF8, "application/json");
            (await m_httpClient.PatchAsync("https://www.portal.example/api/viewmodels/settings", content)).EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Fetches the app view model and copies it into the fields in order. If something throws
        /// partway through, the fields already assigned keep their new values while the later ones
        /// keep their old ones. For example, a missing Features object leaves user and organisation
        /// ids updated but features unchanged, and m_lastUpdate is not advanced.
        /// </summary>
        private async Task Update()
        {
            Exception error = null;

            try
            {
                // GET
                await UpdateAccessToken();
                // The access token is refreshed first, so this request and the device report below
                // carry a valid bearer header.
                var response = (await m_httpClient.GetAsync("https://www.portal.example/api/viewmodels/devices/App")).EnsureSuccessStatusCode();
                JObject json;
                using (var sr = new StreamReader(await response.Content.ReadAsStreamAsync()))
                using (var jr = new JsonTextReader(sr))
                {
                    json = JObject.Load(jr);
                }

                // Populate users.
                m_userId = (int) json["SessionUser"]["Id"];
                m_fullName = (string) json["SessionUser"]["Name"];
                // These casts throw if a value is missing or null, which aborts the update before
                // m_lastUpdate is set.
                m_organisationId = (int) json["SessionUser"]["Organization"]["Id"];
                m_organisationName = (string) json["SessionUser"]["Organization"]["Name"];
                var availableFeatures = new HashSet<Gardezo.NimbusCommon.Models.Feature>();
                // A missing AvailableFeatures array is treated as empty. Entries that don't match
                // a Feature name are skipped.
                foreach (var f in (JArray) json["SessionUser"]["AvailableFeatures"] ?? new JArray())
                {
                    if (Enum.TryParse((string) f, out Gardezo.NimbusCommon.Models.Feature feature))
                    {
                        availableFeatures.Add(feature);
                    }
                }
                m_availableFeatures = availableFeatures;
                var userFeatures = new HashSet<Gardezo.NimbusCommon.Models.Feature>();
                // Features is an object of name-to-bool pairs, and only true entries with known
                // names are kept. For example, {"X":true,"Y":false} yields {X} if X is a Feature
                // member. Unlike AvailableFeatures, a missing object throws here.
                foreach (var f in (JObject) json["SessionUser"]["Features"])
                {
                    if ((bool) f.Value && Enum.TryParse(f.Key, out Gardezo.NimbusCommon.Models.Feature feature))
                    {
                        userFeatures.Add(feature);
                    }
                }
                m_userFeatures = userFeatures;
                var userPermissions = new HashSet<Gardezo.NimbusCommon.Models.UserPermission>();
                // Same true-only filter as Features, applied to UserPermission names.
                foreach (var f in (JObject)json["SessionUser"]["Permissions"])
                {
                    if ((bool)f.Value && Enum.TryParse(f.Key, out Gardezo.NimbusCommon.Models.UserPermission permission))
                    {
                        userPermissions.Add(permission);
                    }
                }
                m_userPermissions = userPermissions;

                // Populate AppVersions.
                var appVersions = new HashSet<Gardezo.NimbusCommon.Models.AppVersion>();

                // An entry that fails to convert leaves the empty AppVersion from the line above.
                // Its blank Name then fails the check below, so bad entries are dropped instead of
                // aborting the update.
                if (json["AppVersions"] != null)
                    foreach (var av in json["AppVersions"])
                    {
                        var appVersion = new Gardezo.NimbusCommon.Models.AppVersion();
                        try
                        {
                            appVersion = new Gardezo.NimbusCommon.Models.AppVersion
                            {
                                Id = Convert.ToInt32(av["Id"]),
                                Name = av["Name"].ToString(),
                                MinimumVersion = av["MinimumVersion"].ToString(),
                            };
                        }
                        catch
                        {
                            
                        }

                        if (!string.IsNullOrWhiteSpace(appVersion?.Name) && !string.IsNullOrWhiteSpace(appVersion?.MinimumVersion))
                        {
                            appVersions.Add(appVersion);
                        }
                    }
                m_appVersions = appVersions;

                // Populate preview and purchased features.
                var devicePreviewFeatures = new Dictionary<string, ISet<Gardezo.NimbusCommon.Models.Feature>>();
                Dictionary<string, ISet<Feature>> devicePurchasedFeatures = new Dictionary<string, ISet<Feature>>();
                // DeviceRegistrations must be present. If two registrations share a serial number,
                // the later one replaces the earlier one through the indexer.
                foreach (var dr in json["DeviceRegistrations"])
                {
                    var serialNumber = (string) dr["SerialNumber"];
                    devicePurchasedFeatures[serialNumber] = new HashSet<Gardezo.NimbusCommon.Models.Feature>(dr["PurchasedFeatures"].TrySelect(t => t.ToEnum<Gardezo.NimbusCommon.Models.Feature>(), e => {}));
                    devicePreviewFeatures[serialNumber] = new HashSet<Gardezo.NimbusCommon.Models.Feature>(dr["PreviewFeatures"].TrySelect(t => t.ToEnum<Gardezo.NimbusCommon.Models.Feature>(), e => {}));
                }
                m_devicePreviewFeatures = devicePreviewFeatures;
                m_devicePurchasedFeatures = devicePurchasedFeatures;

                // Update last update.
                m_lastUpdate = DateTime.UtcNow;

                // If asked, send registration info.
                var connectedDevices = AppResources.DeviceManager.Devices.Where(pair => pair.Value.State == DeviceState.Connected).Select(pair => pair.Value).ToList();
                // The last-seen report is only sent when at least one device is connected.
                // m_lastUpdate is already set by this point, so a failed report still counts as a
                // successful update.
                if (connectedDevices.Any())
                {
                    // IPA devices that also implement IRTF get a second entry with their RTF
                    // serial and calibration dates. Such a device therefore appears twice in the
                    // Devices array.
                    var ipaDevices = connectedDevices.Where(d => d.InstrumentType == InstrumentType.IPA);
                    var rtfDevices = new List<IRTF>();
                    if (ipaDevices.Any())
                    {
                        foreach (var ipa in ipaDevices)
                        {
                            if (ipa is IRTF rtf)
                            {
                                rtfDevices.Add(rtf);
                            }
                        }
                    }

                    // Payload shape is
                    // [{"op":"updateLastSeen","path":"/Devices","Devices":[{SerialNumber,FirmwareVersion,CalDate,CalDueDate},...]}],
                    // with Latitude and Longitude added when a location is known.
                    var op = new JObject(
                                new JProperty("op", "updateLastSeen"),
                                new JProperty("path", "/Devices"))
                    {
                        ["Devices"] = new JArray(connectedDevices.Select(d => new JObject(
                                    new JProperty("SerialNumber", d.Identifier),
                                    new JProperty("FirmwareVersion", d.FirmwareVersion),
                                    new JProperty("CalDate", d.CalibrationDate),
                                    new JProperty("CalDueDate", d.CalibrationDueDate)))),
                    };

                    foreach (var d in rtfDevices)
                    {
                        (op["Devices"] as JArray).Add(
                            new JObject(
                                    new JProperty("SerialNumber", d.SerialNumber),
                                    new JProperty("FirmwareVersion", d.FirmwareVersion),
                                    new JProperty("CalDate", d.CalDate),
                                    new JProperty("CalDueDate", d.CalDueDate)));

                    }

                    // When there is no locator, or it has no last location, the coordinates are
                    // simply left out.
                    var l = AppResources.Locator == null ? null : await AppResources.Locator.GetLastKnownLocation();
                    if (l != null)
                    {
                        op["Latitude"] = l.Latitude;
                        op["Longitude"] = l.Longitude;
                    }

                    var content = new StringContent(new JArray(op).ToString(), Encoding.UTF8, "application/json");

                    (await m_httpClient.PatchAsync("https://www.portal.example/api/viewmodels/devices", content)).EnsureSuccessStatusCode();
                }
            }
            catch (AggregateException ex)
            {
                // A name-resolution failure is treated as being offline, and error stays null.
                // With earlier data this keeps the session quietly; with no m_lastUpdate it still
                // signs out, but without an exception notification.
                var webException = ex.Flatten().InnerExceptions.First() as WebException;
                if (webException?.Status != WebExceptionStatus.NameResolutionFailure)
                {
                    error = ex;
                    Console.WriteLine("[IdentityModel] Update Error: {0}", ex);
                }
            }
            catch (Exception ex)
            {
                error = ex;
                Console.WriteLine("[IdentityModel] Update Error: {0}", ex);
            }

            // Deal with timeouts.
            if (m_lastUpdate == null)
            {
                // m_lastUpdate is null only when no Update has succeeded since sign-in or restore.
                // In that case the user is alerted and signed out.
                if (error != null)
                {
                    AppResources.NotificationManager.AddSystemExceptonNotification(error, false, true, "SignInErrorTitle");
                }
                await AppResources.Popupper.Alert("SignInErrorTitle", "SignInErrorSomethingWentWrong", "Ok");
                this.SignOut(false);
            }
            else if (DateTime.UtcNow - m_lastUpdate.Value > TimeSpan.FromDays(DAYS_BEFORE_SIGNIN_EXPIRES))
            {
                this.SignOut(false);
                await AppResources.Popupper.Alert("SignIn", "SignInExpired", "Ok");
            }
            else
            {
                // This also runs after a failure within the 31 days. Bindings then see whatever
                // fields were written directly, old or new.
                RaisePropertyChanged("");
            }
        }

        // This events happens on a background thread so can't update UX stuff
        // like the picture.
        private async void OnUpdateTimerElapsed(object sender, SystemTimers.ElapsedEventArgs e)
        {
            // The catch is required because an async void handler has no caller to observe its
            // exceptions. Without it, an exception would escape to the synchronization context.
            try
            {
                await AppResources.MainThreadDispatcher.Invoke(async () =>
                {
                    // Other vm's subscribe to changes in IdentityModel, some of whom
                    // are declared async and will run concurrently with us here.
                    // If we don't await Update, we risk running into a situation of
                    // overlapping db edits during our Update.
                    // Await it should be safe, not subject to overlapping calls and will
                    // not block the main thread
                    await Update();
                });

                
            }
            catch (Exception ex)
            {
                // Errors here are only logged. The timer keeps running, so the next tick tries
                // again.
                Console.WriteLine("[IdentityModel] Update Error: " + ex);
            }
        }
    }

}

/*
 * Keeps a user's session for a desktop app: tokens, user and organisation details, feature and
 * permission sets, per-device feature sets and minimum app versions, and raises PropertyChanged so
 * bound UI can follow it. SignIn first checks that the server answers, then calls the
 * Authenticator, whose SignedIn event is handled by OnSignedIn, which stores the tokens and calls
 * Update. Update refreshes the access token when it is close to expiry, fetches a session JSON
 * document and rebuilds the sets from it; a one-minute timer repeats this while signed in. ToJson
 * and FromJson round-trip the state through a JSON string, and the constructor restarts the timer
 * when a restored token is present. Sign-in errors and a last successful update older than
 * DAYS_BEFORE_SIGNIN_EXPIRES days both lead to SignOut, which clears the session fields.
 */
using Duende.IdentityModel.OidcClient;
using Gardezo.NimbusCommon.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;

namespace Gardezo.UtilityCommon
{
	/// <summary>
	/// Each private setter raises PropertyChanged with its own name on every assignment. SignOut
	/// and Update write the fields directly and raise one event with an empty name, which under the
	/// INotifyPropertyChanged convention means any property may have changed.
	/// </summary>
	public class Identity : INotifyPropertyChanged
	{
		/// <summary>
		/// SigningIn lasts for the whole of SignIn and is set again inside OnSignedIn; both methods
		/// finish by choosing SignedIn or SignedOut from whether an access token is held.
		/// </summary>
		public enum IdentityState
		{
			SignedIn,
			SignedOut,
			SigningIn,
		}

		/// <summary>
		/// Update signs out when more than this many days have passed since m_lastUpdate. For
		/// example, a restored identity last updated 32 days ago is cleared by the first Update
		/// that fails to reach the server.
		/// </summary>
		private const int DAYS_BEFORE_SIGNIN_EXPIRES = 31;

		/// <summary>
		/// Base address: SignIn appends "version" to it and Update appends the session path.
		/// </summary>
		public const string NIMBUS_SERVER = "https://www.nimbus-service.example/";

		/// <summary>
		/// Used only by Update; UpdateAccessToken sets its bearer header before each session
		/// request.
		/// </summary>
		private readonly HttpClient m_httpClient = new HttpClient();
		/// <summary>
		/// Interval in milliseconds, 60000 for one minute. Elapsed fires on a thread-pool thread,
		/// so Update does not run on the UI thread.
		/// </summary>
		private readonly System.Timers.Timer m_updateTimer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds); // Every x minutes
		private IdentityState m_state = IdentityState.SignedOut;
		/// <summary>
		/// Holds the background sign-out that the constructor starts when the restored user or
		/// organisation id is missing; it is set back to null once that sign-out finishes.
		/// </summary>
		private Task? SignOutOnStart;
		/// <summary>
		/// The latest LoginResult from the Authenticator, stored before any error check, so a
		/// failed result is kept as well.
		/// </summary>
		private LoginResult m_loginResult;

		private Authenticator Authenticator { get; set; }

		#region Local Variables
		private string m_accessToken;
		private string m_refreshToken;
		private int? m_userId;
		private string m_userName;
		private string m_fullName;
		private int? m_organisationId;
		private string m_organisationName;
		private ISet<Feature> m_availableFeatures;
		private ISet<Feature> m_userFeatures;
		private ISet<UserPermission> m_userPermissions;
		private Dictionary<string, ISet<Feature>> m_devicePreviewFeatures;
		private Dictionary<string, ISet<Feature>> m_devicePurchasedFeatures;
		private ISet<NimbusCommon.Models.AppVersion> m_appVersions;
		private DateTime m_lastUpdate;

		/// <summary>
		/// Builds an empty identity. The empty access token gives SignedOut, and the null ids also
		/// schedule a background SignOut.
		/// </summary>
		public Identity() : this(null, null, null, "", "", null, "", null, null, null, null, null, new Dictionary<string, string>(), DateTime.UtcNow)
		{
		}
		#endregion Local Variables

		/// <summary>
		/// Restores a saved session, as FromJson does. Null feature or permission sets and null
		/// device maps become empty, but appVersions must not be null because it is enumerated.
		/// Initial state depends only on whether an access token is present.
		/// </summary>
		public Identity(string? accessToken, string? refreshToken, int? userId, string? userName, string? fullName, int? organisationId, string? organisationName, ISet<Feature>? availableFeatures, ISet<Feature>? userFeatures, ISet<UserPermission> userPermissions, Dictionary<string, ISet<Feature>> devicePreviewFeatures, Dictionary<string, ISet<Feature>> devicePurchasedFeatures, Dictionary<string, string> appVersions, DateTime lastUpdate)
		{
			m_accessToken = accessToken;
			m_refreshToken = refreshToken;
			m_userId = userId;
			m_userName = userName;
			m_fullName = fullName;
			m_organisationId = organisationId;
			m_organisationName = organisationName;
			m_availableFeatures = availableFeatures ?? new HashSet<Feature>();
			m_userFeatures = userFeatures ?? new HashSet<Feature>();
			m_userPermissions = userPermissions ?? new HashSet<UserPermission>();
			m_devicePreviewFeatures = devicePreviewFeatures ?? new Dictionary<string, ISet<Feature>>();
			m_devicePurchasedFeatures = devicePurchasedFeatures ?? new Dictionary<string, ISet<Feature>>();
			// Ids come from enumeration order, not from the server: {"A":"1.2","B":"2.0"} gives A
			// id 0 and B id 1.
			m_appVersions = new HashSet<NimbusCommon.Models.AppVersion>();
			int i = 0;
			foreach (var av in appVersions) {
				m_appVersions.Add(new NimbusCommon.Models.AppVersion() { Id = i++, Name = av.Key, MinimumVersion = av.Value });
			}
			m_lastUpdate = lastUpdate;

			Authenticator = new Authenticator();
			Authenticator.SignedIn += OnSignedIn;

			State = string.IsNullOrEmpty(m_accessToken) ? IdentityState.SignedOut : IdentityState.SignedIn;
			// The task is not awaited, so the constructor returns before the fields are cleared;
			// until then State can read SignedIn when a token was supplied.
			if (userId == null || organisationId == null) {
				SignOutOnStart = Task.Run(async () => {
					await SignOut(false);
					SignOutOnStart = null;
				});
			}

			// Subscribing before Start ensures no tick is missed. The direct call refreshes at
			// once instead of after the first minute, and because the handler is async void the
			// constructor does not wait for it.
			m_updateTimer.Elapsed += OnUpdateTimerElapsed;
			if (State == IdentityState.SignedIn) {
				m_updateTimer.Start();
				OnUpdateTimerElapsed(this, null);
			}
		}

		/// <summary>
		/// Unlike the other setters, this one raises PropertyChanged only when the value actually
		/// changes.
		/// </summary>
		public IdentityState State
		{
			get => m_state;
			private set
			{
				bool stateChanged = m_state != value;
				m_state = value;
				if (stateChanged) {
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
				}
			}
		}
		public string? AccessToken
		{
			get => m_accessToken;
			private set
			{
				m_accessToken = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccessToken)));
			}
		}
		public string? RefreshToken
		{
			get => m_refreshToken;
			private set
			{
				m_refreshToken = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RefreshToken)));
			}
		}
		public int? UserId
		{
			get => m_userId;
			private set
			{
				m_userId = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserId)));
			}
		}
		public string? UserName
		{
			get => m_userName;
			private set
			{
				m_userName = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserName)));
			}
		}
		public string? FullName
		{
			get => m_fullName;
			private set
			{
				m_fullName = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FullName)));
			}
		}
		public int? OrganisationId
		{
			get => m_organisationId;
			private set
			{
				m_organisationId = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrganisationId)));
			}
		}
		public string? OrganisationName
		{
			get => m_organisationName;
			private set
			{
				m_organisationName = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrganisationName)));
			}
		}
		public ISet<Feature> AvailableFeatures
		{
			get => m_availableFeatures;
			private set
			{
				m_availableFeatures = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvailableFeatures)));
			}
		}
		public ISet<Feature> UserFeatures
		{
			get => m_userFeatures;
			private set
			{
				m_userFeatures = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserFeatures)));
			}
		}
		public ISet<UserPermission> UserPermissions
		{
			get => m_userPermissions;
			private set
			{
				m_userPermissions = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserPermissions)));
			}
		}
		public Dictionary<string, ISet<Feature>> DevicePreviewFeatures
		{
			get => m_devicePreviewFeatures;
			private set
			{
				m_devicePreviewFeatures = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DevicePreviewFeatures)));
			}
		}
		public Dictionary<string, ISet<Feature>> DevicePurchasedFeatures
		{
			get => m_devicePurchasedFeatures;
			private set
			{
				m_devicePurchasedFeatures = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DevicePurchasedFeatures)));
			}
		}
		public ISet<NimbusCommon.Models.AppVersion> AppVersions
		{
			get => m_appVersions;
			private set
			{
				m_appVersions = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AppVersions)));
			}
		}
		public DateTime LastUpdate
		{
			get => m_lastUpdate;
			private set
			{
				m_lastUpdate = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LastUpdate)));
			}
		}
		/// <summary>
		/// The version request only has to succeed and parse as JSON; any exception there shows the
		/// connection message and returns. Tokens are stored later by OnSignedIn, the handler the
		/// constructor subscribed to Authenticator.SignedIn.
		/// </summary>
		public async Task SignIn()
		{
			try {
				State = IdentityState.SigningIn;
				// Test if connected to the internet, if not cancel the login flow and prompt instead
				try {
					var nimbusClient = new HttpClient();
					var nimbusVersionJson = await nimbusClient.GetAsync(NIMBUS_SERVER + "version");
					var responseJson = await nimbusVersionJson.Content.ReadAsStringAsync();
					var jObjectResponse = JObject.Parse(responseJson);
					var nimbusVersion = jObjectResponse.GetValue("version");
				} catch {
					MessageBox.Show("Not connected to the Internet. Please check your connection and try again.", "Sign In Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				await Authenticator.SignIn();
			} catch (Exception e)
			{
				HandleSignInError(e);
			} finally
			{
				// The finally block also runs after the early return above, so a failed
				// connectivity check ends in SignedOut unless a token was already held.
				State = string.IsNullOrEmpty(m_accessToken) ? IdentityState.SignedOut : IdentityState.SignedIn;
			}
		}
		public event PropertyChangedEventHandler? PropertyChanged;

		public LoginResult LoginResult => m_loginResult;

		/// <summary>
		/// Async void event handler, so every exception is caught here and routed to
		/// HandleSignInError. An error result is rethrown with its Error text, which lets a
		/// "UserCancel" error skip the dialog. The fields are written directly; Update raises the
		/// single empty-name event when it finishes, and the timer starts only after that first
		/// Update returns.
		/// </summary>
		private async void OnSignedIn(object? sender, LoginResult loginResult)
		{
			try
			{
				m_loginResult = loginResult;
				State = IdentityState.SigningIn;
				if (loginResult.IsError)
				{
					throw new Exception(loginResult.Error);
				}
				m_accessToken = loginResult.AccessToken;
				m_refreshToken = loginResult.RefreshToken;
				m_userName = loginResult.User.FindFirst(c => c.Type == "name")?.Value;
				await Update();
				m_updateTimer.Start();
			} catch (AggregateException e) {
				// Shows the first inner exception so the dialog gives the underlying cause, not
				// the aggregate wrapper text.
				HandleSignInError(e.Flatten().InnerExceptions.First());
			} catch (Exception e) {
				HandleSignInError(e);
			} finally
			{
				State = string.IsNullOrEmpty(m_accessToken) ? IdentityState.SignedOut : IdentityState.SignedIn;
			}
		}

		/// <summary>
		/// Clears the identity before any dialog appears. The message is compared exactly with
		/// "UserCancel", so any other wording still shows the error box.
		/// </summary>
		private async void HandleSignInError(Exception ex)
		{
			await SignOut(false);
			// Don't error dialog if they closed the browser
			if (ex.Message == "UserCancel")
			{
				return;
			}
			MessageBox.Show(ex.Message, "Sign In Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		/// <summary>
		/// Completes synchronously even though it returns a Task. m_appVersions and m_lastUpdate
		/// are kept. State is set through its field, and the single empty-name event at the end
		/// covers State along with every other property. The timer is stopped first so that later
		/// ticks do not run Update against cleared tokens.
		/// </summary>
		public Task SignOut(bool userInitiated)
		{
			m_updateTimer.Stop();

			m_accessToken = null;
			m_refreshToken = null;
			m_userId = null;
			m_userName = "";
			m_fullName = "";
			m_organisationId = null;
			m_organisationName = "";
			m_availableFeatures = new HashSet<Feature>();
			m_userFeatures = new HashSet<Feature>();
			m_userPermissions = new HashSet<UserPermission>();
			m_devicePreviewFeatures = new Dictionary<string, ISet<Feature>>();
			m_devicePurchasedFeatures = new Dictionary<string, ISet<Feature>>();

			m_state = IdentityState.SignedOut;

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

			return Task.CompletedTask;
		}

		/// <summary>
		/// The JwtSecurityToken constructor only reads the token's claims, including expiry, and
		/// does not validate it. A null or malformed token makes it throw, and Update catches that.
		/// A refresh happens when fewer than 60 seconds remain: ValidTo 10:00:30 checked at
		/// 10:00:00 leaves 30 s, so the token is refreshed. Null values in the refresh result keep
		/// the old tokens. The header is reassigned on every call, with or without a refresh.
		/// </summary>
		private async Task UpdateAccessToken()
		{
			// Only update the access token if required (expired or almost expired)
			var payload = new JwtSecurityToken(m_accessToken);
			if (payload.ValidTo - DateTime.UtcNow < TimeSpan.FromSeconds(60)) { // Access token expired or expiring soon
				var refresh = await Authenticator.RefreshToken(m_refreshToken);
				AccessToken = refresh.AccessToken ?? m_accessToken;
				RefreshToken = refresh.RefreshToken ?? m_refreshToken;
			}
			m_httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", m_accessToken);
		}

		/// <summary>
		/// EnsureSuccessStatusCode throws on a non-success status, and the catch blocks below then
		/// leave m_lastUpdate unchanged. Fields are assigned in sequence, so a throw partway
		/// through leaves the earlier fields updated and the later ones at their old values.
		/// </summary>
		private async Task Update()
		{
			try
			{
				await UpdateAccessToken();
				JObject session;
				using (StreamReader sr = new StreamReader(await (await m_httpClient.GetAsync(NIMBUS_SERVER + "api/viewmodels/devices/App")).EnsureSuccessStatusCode().Content.ReadAsStreamAsync()))
				using (JsonTextReader reader = new JsonTextReader(sr))
				{
					session = JObject.Load(reader);
				}

				m_userId = (int)session["SessionUser"]!["Id"]!;
				m_fullName = (string)session["SessionUser"]!["Name"]!;
				m_organisationId = (int)session["SessionUser"]!["Organization"]!["Id"]!;
				m_organisationName = (string)session["SessionUser"]!["Organization"]!["Name"]!;
				var availableFeatures = new HashSet<Feature>();
				// A missing AvailableFeatures array counts as empty; names that do not parse to a
				// Feature member are dropped.
				foreach (var afToken in (JArray?)session["SessionUser"]!["AvailableFeatures"] ?? new JArray())
				{
					if (Enum.TryParse((string)afToken, out Feature af))
					{
						availableFeatures.Add(af);
					}
				}
				m_availableFeatures = availableFeatures;
				var userFeatures = new HashSet<Feature>();
				// Features maps names to booleans, and only true entries that parse to Feature are
				// kept. For example, {"A":true,"B":false} yields at most A.
				foreach (var featureStatePair in (JObject?)session["SessionUser"]!["Features"]!)
				{
					if (((bool)featureStatePair.Value!) && Enum.TryParse(featureStatePair.Key, out Feature f))
					{
						userFeatures.Add(f);
					}
				}
				m_userFeatures = userFeatures;
				var userPermissions = new HashSet<UserPermission>();
				foreach (var permissionStatePair in (JObject)session["SessionUser"]!["Permissions"]!)
				{
					if (((bool)permissionStatePair.Value!) && Enum.TryParse(permissionStatePair.Key, out UserPermission up))
					{
						userPermissions.Add(up);
					}
				}
				m_userPermissions = userPermissions;
				var devicePreviewFeatures = new Dictionary<string, ISet<Feature>>();
				var devicePurchasedFeatures = new Dictionary<string, ISet<Feature>>();
				// Both device maps are keyed by serial number; a repeated serial overwrites the
				// earlier entry.
				foreach (var deviceRegistration in (JArray)session["DeviceRegistrations"]!)
				{
					var serialNumber = (string)deviceRegistration["SerialNumber"];
					devicePurchasedFeatures[serialNumber] = new HashSet<Feature>(deviceRegistration["PurchasedFeatures"]!.TrySelect(t => t.ToEnum<Feature>(), _ => { }));
					devicePreviewFeatures[serialNumber] = new HashSet<Feature>(deviceRegistration["PreviewFeatures"]!.TrySelect(t => t.ToEnum<Feature>(), _ => { }));
				}
				// This block has its own try, so a missing or malformed AppVersions list is only
				// logged: m_appVersions keeps its previous value and the rest of the update still
				// commits.
				try {
					var appVersions = new HashSet<NimbusCommon.Models.AppVersion>();
					foreach (var av in (JArray)session["AppVersions"]!)
					{
						var appVersion = new NimbusCommon.Models.AppVersion();
						// If conversion fails, the blank AppVersion created above remains, and the
						// Name/MinimumVersion check then skips it.
						try {
							appVersion = new NimbusCommon.Models.AppVersion { Id = Convert.ToInt32(av["Id"]), Name = av["Name"]!.ToString(), MinimumVersion = av["MinimumVersion"]!.ToString() };
						} catch {}
						if (string.IsNullOrWhiteSpace(appVersion?.Name) || string.IsNullOrWhiteSpace(appVersion?.MinimumVersion))
						{
							continue;
						}
						appVersions.Add(appVersion);
					}
					m_appVersions = appVersions;
				} catch (Exception e) {
					Console.WriteLine($"AppVersions not supported by this version of server:\n{e}");
				}
				// These assignments come after the app-versions block, so they run whether or not
				// that block failed.
				m_devicePreviewFeatures = devicePreviewFeatures;
				m_devicePurchasedFeatures = devicePurchasedFeatures;
				m_lastUpdate = DateTime.UtcNow;
			} catch (AggregateException e) {
				if ((e.Flatten().InnerExceptions.First() as WebException)?.Status != WebExceptionStatus.NameResolutionFailure)
				{
					Console.WriteLine("[IdentityModel] Update Error: {0}", e);
				}
			} catch (Exception e) {
				Console.WriteLine("[IdentityModel] Update Error: {0}", e);
			}

			// Runs after both success and failure. A success has just set m_lastUpdate to now, so
			// sign-out happens only when updates have failed for over 31 days since the last good
			// one or since the restored value.
			if ((DateTime.UtcNow - m_lastUpdate).TotalDays > DAYS_BEFORE_SIGNIN_EXPIRES)
			{
				await SignOut(false);
			} else {
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
			}
		}

		/// <summary>
		/// Runs Update on the thread pool. The catch handles exceptions that escape Update's own
		/// handlers, such as any thrown by SignOut.
		/// </summary>
		private async void OnUpdateTimerElapsed(object? sender, ElapsedEventArgs? e)
		{
			try {
				await Task.Run(async () => await Update());
			} catch (Exception ex) {
				Console.WriteLine("[IdentityModel] Update Error: " + ex);
			}
		}

		/// <summary>
		/// Produces the "identity" object that FromJson reads back, with enums written as their
		/// names. App versions are saved as a name-to-minimum-version object, which drops their
		/// ids; the constructor assigns new ones by order. State and LoginResult are not saved.
		/// </summary>
		public string ToJson() => new JObject(
			new JProperty("identity",
				new JObject(
					new JProperty("accessToken", AccessToken),
					new JProperty("refreshToken", RefreshToken),
					new JProperty("userId", UserId),
					new JProperty("userName", UserName),
					new JProperty("fullName", FullName),
					new JProperty("organisationId", OrganisationId),
					new JProperty("organisationName", OrganisationName),
					new JProperty("availableFeatures", new JArray(AvailableFeatures.Select(f => f.ToString()))),
					new JProperty("userFeatures", new JArray(UserFeatures.Select(f => f.ToString()))),
					new JProperty("userPermissions", new JArray(UserPermissions.Select(f => f.ToString()))),
					new JProperty("devicePreviewFeatures", new JObject(DevicePreviewFeatures.Select(pair => new JProperty(pair.Key, new JArray(pair.Value.Select((f) => f.ToString())))))),
					new JProperty("devicePurchasedFeatures", new JObject(DevicePurchasedFeatures.Select(pair => new JProperty(pair.Key, new JArray(pair.Value.Select((f) => f.ToString())))))),
					new JProperty("appVersions", new JObject(AppVersions.Select(av => new JProperty(av.Name, av.MinimumVersion)))),
					new JProperty("lastUpdate", LastUpdate)
				)
			)
		).ToString();

		/// <summary>
		/// The "identity" and "lastUpdate" entries must be present. A missing fullName or
		/// organisationName becomes "", missing feature arrays become empty, and missing device
		/// maps are passed as null, which the constructor replaces with empty dictionaries. A
		/// missing userId or organisationId makes the constructor schedule a sign-out.
		/// </summary>
		public static Identity FromJson(string s)
		{
			var identityPair = JObject.Parse(s)["identity"]!;
			var accessToken = (string?)identityPair["accessToken"];
			var refreshToken = (string?)identityPair["refreshToken"];
			var userId = (int?)identityPair["userId"];
			var userName = (string?)identityPair["userName"];
			var fullName = ((string?)identityPair["fullName"]) ?? "";
			var organisationId = (int?)identityPair["organisationId"];
			var organisationName = ((string?)identityPair["organisationName"]) ?? "";
			var availableFeatures = new HashSet<Feature>((identityPair["availableFeatures"] ?? new JArray()).TrySelect(t => t.ToEnum<Feature>(), _ => { })!);
			var userFeatures = new HashSet<Feature>((identityPair["userFeatures"] ?? new JArray()).TrySelect(t => t.ToEnum<Feature>(), _ => { })!);
			var userPermissions = new HashSet<UserPermission>((identityPair["userPermissions"] ?? new JArray()).TrySelect(t => t.ToEnum<UserPermission>(), _ => { })!);
			var devicePreviewFeatures = ((JObject?)identityPair["devicePreviewFeatures"])?.Properties().ToDictionary(p => p.Name, p => new HashSet<Feature>(p.Value.TrySelect(t => t.ToEnum<Feature>(), _ => { })!) as ISet<Feature>);
			var devicePurchasedFeatures = ((JObject?)identityPair["devicePurchasedFeatures"])?.Properties().ToDictionary(p => p.Name, p => new HashSet<Feature>(p.Value.TrySelect(t => t.ToEnum<Feature>(), _ => { })!) as ISet<Feature>);
			var appVersions = ((JObject?)identityPair["appVersions"])?.Properties().ToDictionary(p => p.Name, p => p.Value.ToString()) ?? new Dictionary<string, string>();
			var lastUpdate = identityPair["lastUpdate"]!.ToObject<DateTime>();
			return new Identity(accessToken, refreshToken, userId, userName, fullName, organisationId, organisationName, availableFeatures, userFeatures, userPermissions, devicePreviewFeatures!, devicePurchasedFeatures!, appVersions!, lastUpdate);
		}
	}
}

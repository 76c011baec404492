/*
 * Backs a settings screen with About, General, Units, Reports and Account panels, syncing each
 * editable value both ways with the shared application state object. Changes made in the view flow
 * through setters and unit callbacks into that state, while state changes flow back through
 * OnAppStatePropertyChanged into the unit, report and theme properties. The constructor must first
 * capture the state and subscribe, then push every current value once, so the lazily built Units
 * and Reports objects exist before any later notification arrives. The About and Account panels
 * expose tappable rows whose commands raise view events or run the account deletion dialog
 * sequence.
 */
using Gardezo.Platform;
using Gardezo.Platform.Units;
using Gardezo.Report.Version2;
using Gardezo.UnifyShared.Data;
using Gardezo.UnifyShared.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyShared.ViewModels
{
    [Preserve(AllMembers = true)]
    public class SettingsViewModel : ViewModelBase
    {
        private WhatsNewManager m_whatsNewManager;

        /// <summary>
        /// Order matters: AppState must be assigned before the initial sync, because Units and
        /// Reports read it when first built; CategoryShortcuts must exist before CurrentCategory is
        /// set, because that setter loops over the list.
        /// </summary>
        public SettingsViewModel(WhatsNewManager whatsNewManager)
        {
            m_whatsNewManager = whatsNewManager;

            AppState = AppResources.ConfigurationManager.AppState;
            AppState.PropertyChanged += OnAppStatePropertyChanged;
            // A null property name takes the refresh-everything branch, which also creates Units
            // and Reports on first access and copies every stored value into them.
            OnAppStatePropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(null));

            CategoryShortcuts = new List<CategoryShortcut>()
            {
                new CategoryShortcut() { Label = Strings.T("About"), PanelType = SettingsPanelType.About },
                new CategoryShortcut() { Label = Strings.T("General"), PanelType = SettingsPanelType.General },
                new CategoryShortcut() { Label = Strings.T("Units"), PanelType = SettingsPanelType.Units },
                new CategoryShortcut() { Label = Strings.T("Reports_Title"), PanelType = SettingsPanelType.Reports },
                new CategoryShortcut() { Label = Strings.T("Account"), PanelType = SettingsPanelType.Account }
            };

            // Starts on the About panel, the first shortcut, and marks it as selected.
            CurrentCategory = CategoryShortcuts[0];

            // The legal text is read in the background; if the read does not complete, the
            // continuation never runs, LegalText stays null and the legal row shows a fallback
            // message.
            var legalTextFile = AppResources.EmbeddedResourceProvider.GetStream(Path.Combine("Assets", "Legal.txt"), FileMode.Open, FileAccess.Read);
            var reader = new StreamReader(legalTextFile, Encoding.UTF8);
            reader.ReadToEndAsync().ContinueWith(task =>
            {
                // The continuation runs after ReadToEndAsync completes, so LegalText raises its
                // change notification from that task's thread rather than from the constructor.
                LegalText = task.Result;
                reader.Dispose();
                legalTextFile.Dispose();
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
	    }
		
		public string AppTitle
		{
			get { return SoftwareInfo.Company + " " + SoftwareInfo.Title; }
		}

		private AppStateModel AppState { get; set; }

        /// <summary>
        /// Maps state property names to the matching view-model property; an unlisted name changes
        /// nothing. Units indexes 0, 1 and 2 assume the Frequency, Distance, Time order built in
        /// the Units getter.
        /// </summary>
        private void OnAppStatePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Null or empty names, including the one sent by the constructor, are treated as
            // "everything changed" and refresh every mirrored value.
            if (string.IsNullOrEmpty(e?.PropertyName))
            {
                // Assigning Current also runs the unit's setter callback, which parses the string
                // and writes it straight back to AppState.
                Units[0].Current = AppState.FrequencyUnit.ToString();
                Units[1].Current = AppState.DistanceUnit.ToString();
                Units[2].Current = AppState.TimeUnit.ToString();
                Reports.PIMSettingsUnit.Current = AppState.PIMUnit.ToString();
                Reports.Layout = AppState.ReportLayout;
                Reports.ContactName = AppState.ContactName;
                Reports.ContactDetails = AppState.ContactDetails;
                Reports.Logo = AppState.Logo;
                // Passing through CurrentTheme also reapplies the axis and trace colour schemes,
                // not just the stored flag.
                CurrentTheme = AppState.IsLightTheme ? LIGHT : DARK;
            }
            else
            {
                switch (e.PropertyName)
                {
                    case "FrequencyUnit":
                        Units[0].Current = AppState.FrequencyUnit.ToString();
                        break;

                    case "DistanceUnit":
                        Units[1].Current = AppState.DistanceUnit.ToString();
                        break;

                    case "TimeUnit":
                        Units[2].Current = AppState.TimeUnit.ToString();
                        break;

                    case "PIMUnit":
                        Reports.PIMSettingsUnit.Current = AppState.PIMUnit.ToString();
                        break;

                    case "ReportLayout":
                        Reports.Layout = AppState.ReportLayout;
                        break;

                    case "ContactName":
                        Reports.ContactName = AppState.ContactName;
                        break;

                    case "ContactDetails":
                        Reports.ContactDetails = AppState.ContactDetails;
                        break;

                    case "Logo":
                        Reports.Logo = AppState.Logo;
                        break;

                    case "IsLightTheme":
                        CurrentTheme = AppState.IsLightTheme ? LIGHT : DARK;
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// One entry in the category list; the CurrentCategory setter keeps IsSelected true on at
        /// most the current shortcut.
        /// </summary>
        [Preserve(AllMembers = true)]
        public class CategoryShortcut : ObservableObject
        {
            private bool m_isSelected;
            public string Label { get; set; }
            public SettingsPanelType PanelType { get; set; }
            public bool IsSelected
            {
                get { return m_isSelected; }
                set
                {
                    Set(ref m_isSelected, value);
                }
            }
        }

        /// <summary>
        /// A choice from a fixed list of unit names whose setter callback pushes every assignment
        /// back to the owner, for example AppState.DistanceUnit.
        /// </summary>
        [Preserve(AllMembers = true)]
        public class SettingsUnit : ObservableObject
        {
            private Action<string> m_setter;
            private string m_current;

            /// <summary>
            /// Options holds the ToString form of each unit, so Current must use the same spelling
            /// for the setter callback to parse it.
            /// </summary>
            public SettingsUnit(string label, string current, Unit[] options, Action<string> setter)
            {
                m_setter = setter;
                Label = label;
                Current = current;
                Options = new ObservableCollection<string>();
                foreach (Unit i in options) { Options.Add(i.ToString()); }
            }

            public string Label { get; private set; }
            public ObservableCollection<string> Options { get; private set; }
            public string Current
            {
                get { return m_current; }
                set
                {
                    Set(ref m_current, value);
                    // The callback runs on every assignment, even when the value is unchanged and
                    // Set reported no change.
                    if (m_setter != null) { m_setter(m_current); }
                }
            }
        }

        /// <summary>
        /// Report options (page layout, PIM unit, contact name and details, logo) mirrored to
        /// AppState. Each setter writes through only when the value really changed and AppState is
        /// present.
        /// </summary>
        [Preserve(AllMembers = true)]
        public class ReportSettings : ObservableObject
        {
            private string m_contractorLogo = null;

            private SettingsViewModel m_vm;
            private string m_currentLayout;
            private string m_contractorName;
            private string m_contractorDetails;
            private RelayCommand m_chooseLogoCommand;
            private RelayCommand m_clearLogoCommand;

            /// <summary>
            /// Layout is assigned here so that CurrentLayout is never null before the Layout getter
            /// parses it.
            /// </summary>
            public ReportSettings(SettingsViewModel vm)
            {
                m_vm = vm;
                LayoutOptions = new ObservableCollection<string>();
                // Layout choices are the names of every Orientation value, so any option picked in
                // the view parses back in the Layout getter.
                foreach (var l in Enum.GetValues(typeof(Orientation)))
                {
                    LayoutOptions.Add(l.ToString());
                }

                Layout = m_vm.AppState?.ReportLayout ?? Orientation.Portrait;
                // Unlike the Layout line above, this reads vm.AppState without a null check, so it
                // needs AppState to be set.
                PIMSettingsUnit = new SettingsUnit("PIMUnits", vm.AppState.PIMUnit.ToString(), Power.PimUnits, (string s) => vm.AppState.PIMUnit = vm.EnumPropertySet(s, vm.AppState.PIMUnit));
            }

            public string CurrentLayout
            {
                get { return m_currentLayout; }
                set
                {
                    // AppState receives the parsed Orientation. For example, choosing "Portrait"
                    // stores Orientation.Portrait.
                    if (Set(ref m_currentLayout, value) && m_vm.AppState != null)
                    {
                        m_vm.AppState.ReportLayout = Layout;
                    }
                }
            }
            public Orientation Layout
            {
                // Enum.Parse throws if CurrentLayout is not an Orientation name; values taken from
                // LayoutOptions always are.
                get { return (Orientation)Enum.Parse(typeof(Orientation), CurrentLayout); }
                set { CurrentLayout = value.ToString(); }
            }
            public ObservableCollection<string> LayoutOptions { get; private set; }

            public SettingsUnit PIMSettingsUnit { get; set; }

            public string ContactName
            {
                get { return m_contractorName; }
                set
                {
                    if (Set(ref m_contractorName, value) && m_vm.AppState != null)
                    {
                        m_vm.AppState.ContactName = m_contractorName;
                    }
                }
            }

            public string ContactDetails
            {
                get { return m_contractorDetails; }
                set
                {
                    if (Set(ref m_contractorDetails, value) && m_vm.AppState != null)
                    {
                        m_vm.AppState.ContactDetails = m_contractorDetails;
                    }
                }
            }

            /// <summary>
            /// Holds the encoded logo text produced by UpdateLogo; null means there is no logo.
            /// </summary>
            public string Logo
            {
                get { return m_contractorLogo; }
                set
                {
                    if (Set(ref m_contractorLogo, value) && m_vm.AppState != null)
                    {
                        m_vm.AppState.Logo = m_contractorLogo;
                        // Re-evaluates whether the clear command can run now that Logo may have
                        // become null or non-null.
                        ClearLogoCommand.RaiseCanExecuteChanged();
                    }
                }
            }

            /// <summary>
            /// Built on first access and cached, so the view always binds to the same command
            /// instance.
            /// </summary>
            public RelayCommand ChooseLogoCommand
            {
                get
                {
                    return m_chooseLogoCommand ??
                        (m_chooseLogoCommand = new RelayCommand(() =>
                        {
                            // Picking a photo is asynchronous. A faulted or cancelled pick skips
                            // the continuation entirely, and a blank path is treated as the user
                            // backing out.
                            AppResources.Camera.ChoosePhoto().ContinueWith(t =>
                            {
                                try
                                {
                                    var path = t.Result;

                                    if(string.IsNullOrWhiteSpace(path))
                                    {
                                        return;
                                    }

                                    // The resize and the Logo update run through the main-thread
                                    // dispatcher, so its change notifications and command refresh
                                    // happen there.
                                    AppResources.MainThreadDispatcher.Invoke(() =>
                                    {
                                        UpdateLogo(path);
                                    });
                                }
                                catch(Exception error)
                                {
                                    // Any failure while reading the result is reported as a system
                                    // notification instead of being rethrown from the background
                                    // task.
                                    AppResources.NotificationManager.AddSystemExceptonNotification(error, false, false, "Error_SystemException_Title");
                                }
                            }, TaskContinuationOptions.OnlyOnRanToCompletion);
                        }));
                }
            }

            /// <summary>
            /// Scales the image to the report bundle's logo size limits, then wraps the bytes with
            /// their file extension as an "image" entry and stores the encoded text in Logo.
            /// </summary>
            public void UpdateLogo(string path)
            {
                var extension = Path.GetExtension(path);
                var logo = ImageUtilities.ResizeImage(path, Report.Version2.Bundle.LOGO_MAX_WIDTH_PX, Report.Version2.Bundle.LOGO_MAX_HEIGHT_PX, extension, 100, true, true);
                Logo = new Base64File("image", extension, logo).Encode();
            }

            public RelayCommand ClearLogoCommand
            {
                get
                {
                    return m_clearLogoCommand ??
                        (m_clearLogoCommand = new RelayCommand(() =>
                        {
                            // Checks the same condition as the command's can-execute test, so a
                            // direct Execute call with no logo does nothing.
                            if (!ClearLogoCommand.CanExecute(null)) { return; }
                            Logo = null;
                        },
                        () => { return Logo != null; }));
                }
            }
        }

        #region Popups

        /// <summary>
        /// Raised with the legal text when the legal row is tapped; the view decides how to show
        /// it.
        /// </summary>
        public event EventHandler<string> ViewLicensingRequest;

        /// <summary>
        /// Event that can be used by the ViewModel to request that the view displays the WhatsNew popup.
        /// </summary>
        public event EventHandler<List<WhatsNewModel>> ViewWhatsNewRequest;

        #endregion //Popups

        #region About Panel

        /// <summary>
        /// Built once on first access. It has Version, Legal and ID rows, plus a What's New row
        /// only when the manager reports items for this release.
        /// </summary>
        public List<About> AboutItems
        {
            get
            {
                if (m_aboutItems == null)
                {
                    m_aboutItems = new List<About>
                    {
                        new About("Version", AppResources.Version ?? ""),
                        new About("About_Legal", "About_LegalDescription") { TapCommand = new RelayCommand(() => ViewLicensingRequest?.Invoke(this, LegalText ?? "Legal Text Not Found"))},
                        new About("ID", AppResources.ClientID.ToString())
                    };

                    var whatsNew = m_whatsNewManager.WhatsNewInThisRelease;

                    // If the list is empty, no What's New row is added and the list keeps three
                    // entries.
                    if(whatsNew.Any())
                    {
                        // The row detail is the translated item names joined by commas, for
                        // example "Name A, Name B" for two items.
                        var whatsNewNames = whatsNew.Select(w => Strings.T(w.Name)).ToList();

                        m_aboutItems.Add(new About("WhatsNewInThisRelease", string.Join(", ", whatsNewNames))
                        {
                            TapCommand = new RelayCommand(() => ViewWhatsNewRequest?.Invoke(this, whatsNew))
                        });
                    }
                }
                return m_aboutItems;
            }
        }

        [Preserve(AllMembers = true)]
        public class About
        {
            public About(string name, string detail)
            {
                Name = name;
                Detail = detail;
            }

            public string Name { get; private set; }

            public string Detail { get; private set; }

            public RelayCommand TapCommand { get; set; }
        }

        #endregion // About Panel

        #region Account Panel

        /// <summary>
        /// A single "Delete my account" row whose async tap handler runs the whole deletion dialog.
        /// Any exception, including a missing JSON key, is caught and reported.
        /// </summary>
        public List<About> AccountItems
        {
            get
            {
                if (m_accountItems == null)
                {
                    m_accountItems = new List<About>
                    {
                        new About("Delete my account", "This will permenently delete your account") 
                        { 
                            TapCommand = new RelayCommand(async () => 
                            {
                                try
                                {
                                    string message = "Are you sure you want to delete your account?\nYou will need to sign in again to proceed.";
                                    // Returning at any cancelled prompt leaves the account and the
                                    // sign-in untouched; only a completed deletion reaches
                                    // SignOut.
                                    bool delete = await AppResources.Popupper.Prompt("Delete Account", message, "Delete", "Cancel");
                                    if (!delete) { return; }

                                    // sign-in again
                                    if (!await AppResources.ConfigurationManager.AppState.Identity.IsUnifyServerAvailable())
                                    {
                                        // Signing in again needs the server, so an unreachable
                                        // server ends the process with an alert.
                                        await AppResources.Popupper.Alert("SignInErrorTitle", "SignInErrorNoInternet", "Ok");
                                        return;
                                    }

                                    // A fresh sign-in is required before deleting. A "UserCancel"
                                    // error ends quietly, while other errors are reported.
                                    var loginResult = await AppResources.Authenticator.SignIn();
                                    if (loginResult.IsError)
                                    {
                                        if (loginResult.Error != "UserCancel")
                                        {
                                            AppResources.NotificationManager.AddSystemExceptonNotification(new Exception(loginResult.Error), false, false, "SignInErrorTitle");
                                        }
                                        return;
                                    }

                                    // The new sign-in result is applied before querying users, so
                                    // the later calls run under it.
                                    await AppResources.ConfigurationManager.AppState.Identity.OnSignedIn(loginResult);

                                    // get the user info
                                    JObject users = await AppResources.ConfigurationManager.AppState.Identity.GetUsers();
                                    // Reads the session user's organisation name and DeleteCompany
                                    // permission from the returned JSON; the company is deleted
                                    // only when that permission is present and the Users array has
                                    // exactly one entry.
                                    string companyName = (string)users["SessionUser"]["Organization"]["Name"];
                                    bool canDeleteCompany = (bool)users["SessionUser"]["Permissions"]["DeleteCompany"];

                                    // delete the company
                                    if (canDeleteCompany && users["Users"].Count() == 1)
                                    {
                                        message = "Your Unify account and company '" + companyName + "' will now be deleted.";
                                        delete = await AppResources.Popupper.Prompt("Delete Company", message, "Delete", "Cancel");
                                        if (!delete) { return; }
                                        await AppResources.ConfigurationManager.AppState.Identity.DeleteCompany();
                                    }
                                    else // delete the user
                                    {
                                        // Otherwise only the user is deleted. Roles are matched by
                                        // the string id "Administrator".
                                        string userId = (string)users["SessionUser"]["Id"];
                                        bool isAdministrator = users["Users"].Any(u => (string)u["Id"] == userId && u["Roles"].Any(r => (string)r["Id"] == "Administrator"));
                                        if (isAdministrator)
                                        {
                                            // Counts users holding that role. For example, with
                                            // three users where only the session user is an
                                            // administrator, the count is 1 and deletion is
                                            // blocked with an alert.
                                            int administratorCount = users["Users"].Where(u => u["Roles"].Any(r => (string)r["Id"] == "Administrator")).Count();
                                            if (administratorCount == 1)
                                            {
                                                message = "You are the only administrator for the company '" + companyName + "'.\nYou must make another user an administrator before you can delete your account.";
                                                await AppResources.Popupper.Alert("Delete Account", message, "Ok");
                                                return;
                                            }
                                        }

                                        // A final confirmation comes before removing just this
                                        // user.
                                        message = "Your Unify account will now be deleted.";
                                        delete = await AppResources.Popupper.Prompt("Delete Account", message, "Delete", "Cancel");
                                        if (!delete) { return; }
                                        await AppResources.ConfigurationManager.AppState.Identity.DeleteUser();
                                    }

                                    // Runs after either deletion path, company or user, has
                                    // completed.
                                    AppResources.ConfigurationManager.AppState.Identity.SignOut(false);
                                }
                                catch (Exception ex)
                                {
                                    AppResources.NotificationManager.AddSystemExceptonNotification(ex, false, false, "Failed to delete account");
                                }
                            })
                        }
                    };
                }

                return m_accountItems;
            }
        }

        #endregion // Account Panel

        #region Legal Panel

        /// <summary>
        /// Set once, in the background, after the embedded legal file has been read.
        /// </summary>
        public string LegalText
        {
            get { return m_legalText; }
            set { Set(ref m_legalText, value); }
        }

        #endregion // Legal Panel

		#region General Panel

        /// <summary>
        /// The option strings must match BEEP_ON_FAIL_ON and BEEP_ON_FAIL_OFF exactly, since
        /// BeepOnFail compares against them.
        /// </summary>
        public ObservableCollection<string> BeepOnFailOptions { get; } = new ObservableCollection<string>() { BEEP_ON_FAIL_OFF, BEEP_ON_FAIL_ON };

        private const string BEEP_ON_FAIL_ON  = "On";
        private const string BEEP_ON_FAIL_OFF = "Off";

        public ObservableCollection<string> TcpApiServerEnabledOptions { get; } = new ObservableCollection<string>() { TCP_API_SERVER_OFF, TCP_API_SERVER_ON };

        private const string TCP_API_SERVER_ON  = "On";
        private const string TCP_API_SERVER_OFF = "Off";

		private const string LIGHT = "Light";
		private const string DARK  = "Dark";

		/// <summary>
		/// Created on first access and then cached.
		/// </summary>
		public ObservableCollection<string> ThemeOptions
		{
			get { return m_themeOptions ?? (m_themeOptions = new ObservableCollection<string>() { LIGHT, DARK }); }
		}

		/// <summary>
		/// The getter reports the theme saved for the next launch, while the setter also swaps the
		/// colour schemes at once.
		/// </summary>
		public string CurrentTheme
		{
			get { return AppState.IsLightThemeOnRestart ? LIGHT : DARK; }
			set
			{
				// Any value other than "Light" is treated as Dark.
				bool isLight = Equals(LIGHT, value);
				AppResources.AxisColors = isLight ? AppResources.LightThemeColourScheme : AppResources.DarkThemeColourScheme;
				AppResources.TraceColors = isLight ? AppResources.LightThemeColourScheme : AppResources.DarkThemeColourScheme;
				// Both flags are written and a notification raised only when the saved choice
				// actually changes, which also stops the round trip from OnAppStatePropertyChanged
				// from looping.
				if (AppState.IsLightThemeOnRestart != isLight)
				{
					AppState.IsLightThemeOnRestart = isLight;
					AppState.IsLightTheme = isLight;
					RaisePropertyChanged(() => CurrentTheme);
				}
			}
		}

        /// <summary>
        /// Stored as a bool; any value other than "On", null included, turns it off.
        /// </summary>
        public string BeepOnFail
        {
            get { return AppState.BeepOnFail ? BEEP_ON_FAIL_ON : BEEP_ON_FAIL_OFF; }
            set { AppState.BeepOnFail = Equals(value, BEEP_ON_FAIL_ON); }
        }

        /// <summary>
        /// Same On/Off mapping as BeepOnFail, stored as a bool in AppState.
        /// </summary>
        public string TcpApiServerEnabled
        {
            get { return AppState.TcpApiServerEnabled ? TCP_API_SERVER_ON : TCP_API_SERVER_OFF; }
            set { AppState.TcpApiServerEnabled = Equals(value, TCP_API_SERVER_ON); }
        }

        /// <summary>
        /// Passed straight through to AppState with no range check here.
        /// </summary>
        public uint TcpApiServerPort
        {
            get { return AppState.TcpApiServerPort; }
            set { AppState.TcpApiServerPort = value; }
        }

		#endregion // General Panel
		
		#region Units Panel

        /// <summary>
        /// The list order (Frequency, Distance, Time) is relied on by index in
        /// OnAppStatePropertyChanged. The list is created once; later calls return the cached list.
        /// </summary>
        public List<SettingsUnit> Units
        {
            get
            {
                // Frequency is limited to kHz, MHz and GHz; distance and time use the full unit
                // lists from their types.
                var frequencyOptions = new[] { Unit.kHz, Unit.MHz, Unit.GHz };
                return m_units ?? (m_units = new List<SettingsUnit>()
                {
                    new SettingsUnit("Frequency", AppState.FrequencyUnit.ToString(), frequencyOptions, (string s) => AppState.FrequencyUnit = EnumPropertySet(s, AppState.FrequencyUnit)),
                    new SettingsUnit("Distance",  AppState.DistanceUnit.ToString(),  Distance.Units, (string s) => AppState.DistanceUnit = EnumPropertySet(s, AppState.DistanceUnit)),
                    new SettingsUnit("Time",  AppState.TimeUnit.ToString(),  Time.Units, (string s) => AppState.TimeUnit = EnumPropertySet(s, AppState.TimeUnit))
                });
            }
        }
		
		#endregion // Units Panel

        #region Reports Panel

        /// <summary>
        /// Created on first access and cached; the constructor's initial sync is what triggers
        /// creation.
        /// </summary>
        public ReportSettings Reports
        {
            get { return m_reportSettings ?? (m_reportSettings = new ReportSettings(this)); }
        }

        #endregion // Reports Panel

        #region Helpers

        /// <summary>
        /// Converts a chosen option back to an enum value. For example, "MHz" gives Unit.MHz, while
        /// an unparsable string returns enumProperty, so the setter writes back the current value.
        /// </summary>
        public T EnumPropertySet<T>(string s, T enumProperty) where T : struct
        {
            T result;
            return System.Enum.TryParse(s, out result) ? result : enumProperty;
        }

        #endregion // Helpers

        #region Panels

        public List<CategoryShortcut> CategoryShortcuts { get; set; }
        /// <summary>
        /// Setting null clears every selection but keeps the previous m_currentCategory value.
        /// </summary>
        public CategoryShortcut CurrentCategory
        {
            get { return m_currentCategory; }
            set
            {
                // Clearing every flag first means that after a non-null assignment only the new
                // category is marked selected.
                foreach (var shortcut in CategoryShortcuts) { shortcut.IsSelected = false; }
                if (value != null)
                {
                    Set(ref m_currentCategory, value);
                    CurrentCategory.IsSelected = true;
                }
            }
        }

        #endregion // Panels

        #region Data entities

        /// <summary>
        /// Backing field for Reports, filled on the first read of that property.
        /// </summary>
        public ReportSettings m_reportSettings;
        private CategoryShortcut m_currentCategory;
        private List<SettingsUnit> m_units;
        private List<About> m_aboutItems;
        private List<About> m_accountItems;
        private string m_legalText;
        private ObservableCollection<string> m_themeOptions;

        #endregion // Data Entities
    }
}

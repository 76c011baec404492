/*
 * Base view model for an ACE calibration screen that turns the signed-in identity, the connected
 * calibrator and its calibration record into display strings and gating flags. Subclasses supply
 * the calibrator, the calibration, the state-specific status texts, the sign-out cleanup and the
 * command refresh. The base class combines these into one prioritized status message, split into
 * three bindable parts around an ACE code. Identity changes to state, permissions or app versions
 * raise a change for every property and re-evaluate commands, and a sign-out first calls the
 * subclass hook. Errors are sent both to the tracking service and to the notification manager,
 * labelled with the first port's name.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.CaaCommon;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Gardezo.PimPalClient;
using Gardezo.NimbusCommon.Models;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using Gardezo.UnifyShared.Models.Calibration;
using Gardezo.UnifyShared.Ace;
using UnifyModels = Gardezo.UnifyShared.Models;
using UnifyNotifications = Gardezo.UnifyShared.Notifications;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.UnifyShared.ViewModels.Calibration
{
    [Preserve(AllMembers = true)]
    public abstract class AceCalibrationViewModel : ViewModelBase
    {
        protected const Int32 MIN_BATTERY_PERCENTAGE = 70;
        /// <summary>
        /// Serves both as the cutoff for ExtensionPossible and as the fallback extension length
        /// when no quote gives a new due date.
        /// </summary>
        protected const Int32 MAX_CAL_DAYS_VALID_FOR_QUOTING = 365;

        protected CalibrationViewModel m_calibrationViewModel;
        protected System.Threading.Timer m_timer;
        protected UnifyModels.IPADeviceModel m_ipa;
        protected CancellationTokenSource m_cts;
        protected Task m_currentTask;
        /// <summary>
        /// Holds the last chosen status text; CalStatusString1 falls back to it when no source has
        /// a message, so the previous status stays shown.
        /// </summary>
        private String m_calStatusString = "";

        public Boolean IsDebug { get { return false; } }
        public Boolean IsBeta { get { return false; } }

        /// <summary>
        /// True when IsDebug, or when IsBeta and the user is signed in and holds both the
        /// calibration and beta-tester permissions.
        /// </summary>
        public Boolean AllowAceCache { get { return IsDebug || (IsBeta && SignedIn && Authorised && IsBetaTester); } }

        public AceCalibrationViewModel(CalibrationViewModel calibrationViewModel)
        {
            m_calibrationViewModel = calibrationViewModel;

            // Subscribes so that sign-in, permission and version updates refresh all bindings
            // through OnIdentityPropertyChanged.
            AppResources.ConfigurationManager.AppState.Identity.PropertyChanged += OnIdentityPropertyChanged;
        }

        private void OnIdentityPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            // Reacts when the property name is null or empty (a null e included) or is State,
            // UserPermissions or AppVersions; changes to any other identity property are ignored.
            if (!(!string.IsNullOrEmpty(e?.PropertyName) && e.PropertyName != "State" && e.PropertyName != "UserPermissions") || e.PropertyName == "AppVersions")
            {
                if (AppResources.ConfigurationManager.AppState.Identity.State == UnifyModels.IdentityModel.IdentityState.SignedOut)
                {
                    // Runs the subclass cleanup before the refresh below, so the bindings then
                    // read the signed-out state.
                    OnSignedOut();
                }

                // A null name tells listeners that every property may have changed.
                RaisePropertyChanged(null);
                UpdateCommandsCanExecute();
            }
        }

        protected abstract void OnSignedOut();

        public Boolean QuoteReceived => BaseCalibrator?.Verification != null;
        public CalStatus? CalStatus => BaseCal?.Status;
        /// <summary>
        /// Whole days until the due date, truncated toward zero and negative once overdue; 0 when
        /// there is no due date. For example, a due date 30.9 days away gives 30.
        /// </summary>
        protected Int32 DaysCalValidFor => BaseCal?.DueDate.HasValue == true ? new TimeSpan(BaseCal.DueDate.Value.Ticks - DateTime.Now.Ticks).Days : 0;
        /// <summary>
        /// For example, 364 days left allows an extension and 365 or more does not; an overdue or
        /// undated calibration always qualifies.
        /// </summary>
        protected Boolean ExtensionPossible => DaysCalValidFor < MAX_CAL_DAYS_VALID_FOR_QUOTING;
        /// <summary>
        /// The check is case-insensitive, so any model starting with RTX is unsupported; with no
        /// calibrator or no model the result is true.
        /// </summary>
        protected Boolean ModelSupported => !BaseCalibrator?.DutModel?.ToUpper().StartsWith("RTX") ?? true;
        protected abstract AceCalibrator BaseCalibrator { get; }
        protected abstract Cal BaseCal { get; }
        public abstract InfoDialogViewModel ConnectionDiagramViewModel { get; }

        public String DeviceInfoString {
            get 
            {                
                AceCalibrator cb = BaseCalibrator;
                String model = cb?.DutModel ?? "";
                String serial = cb?.DutSerialNumber ?? "";
                FrontPort? port = cb?.DutPort;
                // Shows the port 1-based, so port value 0 prints as Port 1; without a model it
                // shows the no-device text instead.
                return $"{Strings.T("Device")}: {(!String.IsNullOrEmpty(model) ? port == null ? $"{model} ({serial})" : $"{Strings.T("Port")} {((int)port + 1)} {model} ({serial})" : Strings.T("PimPalNoDeviceConnected"))}";
            }
        }
        public String CalExtensionString {
            get
            {                
                DateTime? currDate = BaseCal?.DueDate;
                // Without a quote, the proposed date is the year limit counted from today.
                DateTime newDate =  BaseCalibrator?.Verification?.NewCalDueDate ?? DateTime.Now.AddDays(MAX_CAL_DAYS_VALID_FOR_QUOTING);
                if (currDate == null)
                    return $"{Strings.T("PimPalExtendCalibrationTo", newDate.ToString("d MMMM yyyy"))}";

                String dates = $"{Strings.T("PimPalExtendCalibrationFromTo", currDate.Value.ToString("d MMMM yyyy"), newDate.ToString("d MMMM yyyy"))}";
                // Rounded day count. For example, a calibration due 10 days ago with a proposal of
                // today plus 365 gives 375, which exceeds the limit and switches to the from-today
                // message.
                var diffD = Math.Round((newDate-currDate.Value).TotalDays);
                String diff = diffD > MAX_CAL_DAYS_VALID_FOR_QUOTING ? $"{Strings.T("PimPalExtensionFromTodayMessage", MAX_CAL_DAYS_VALID_FOR_QUOTING)}" : $"{Strings.T("PimPalExtensionMessage", diffD)}";
                return $"{dates} ({diff})";
            }
        }
        public String CalCostString {
            get
            {
                DateTime? currDate = BaseCal?.DueDate;
                DateTime? newDate = BaseCalibrator?.Verification?.NewCalDueDate;
                return $"{Strings.T("Cost")}: {Cost}";
            }
        }

        protected String Cost {
            get
            {
                Verification verification = BaseCalibrator?.Verification;
                // Before a quote exists, the cost slot prompts for one; otherwise it prints two
                // decimals, so 12.5 becomes US$12.50.
                return verification == null ? $"{Strings.T("PimPalRequestQuote")}" : $"US${verification.Cost:0.00}";
            }
        }

        protected abstract String CalibratorStateStatus { get; }

        protected abstract String CalibratorKitStateStatus { get; }

        protected Boolean SignedIn => AppResources.ConfigurationManager.AppState.Identity.State == UnifyModels.IdentityModel.IdentityState.SignedIn;
        protected Boolean Authorised => AppResources.ConfigurationManager.AppState.Identity.UserPermissions.Contains(UserPermission.PerformCalibrations);
        protected Boolean IsBetaTester => AppResources.ConfigurationManager.AppState.Identity.UserPermissions.Contains(UserPermission.BetaTester);

        protected Boolean UnifyAppVersionIsOk
        {
            get
            {                
                Boolean versionIsOk = true;

                // A missing version list, a missing UnifyApp entry, or no version reported by the
                // calibrator all count as acceptable.
                var unityAppVersion = AppResources.ConfigurationManager.AppState.Identity.AppVersions?.FirstOrDefault(a => a.Name == "UnifyApp");
                if (unityAppVersion != null && !String.IsNullOrEmpty(BaseCalibrator?.UnifyAppVersion))
                {
                    // System.Version throws on strings it cannot parse. Comparison is per
                    // component, so 2.1 ranks below 2.1.0 because the unset build counts as lower.
                    Version expectedVersion = new Version(unityAppVersion.MinimumVersion);
                    Version actualVersion = new Version(BaseCalibrator?.UnifyAppVersion);
                    versionIsOk = actualVersion >= expectedVersion;
                }

                return versionIsOk;
            }
        }

        protected Boolean IpaAppVersionIsOk
        {
            get
            {                
                Boolean versionIsOk = true;

                var iPaAppVersion = AppResources.ConfigurationManager.AppState.Identity.AppVersions?.FirstOrDefault(a => a.Name == "iPAApp");
                // Applies the same rule as UnifyAppVersionIsOk, comparing the iPA firmware version
                // against the iPAApp entry.
                if (iPaAppVersion != null && !String.IsNullOrEmpty(m_ipa?.FirmwareVersion))
                {
                    Version expectedVersion = new Version(iPaAppVersion.MinimumVersion);
                    Version actualVersion = new Version(m_ipa?.FirmwareVersion);
                    versionIsOk = actualVersion >= expectedVersion;
                }
                return versionIsOk;
            }
        }

        protected String IdentityStatus
        {
            get
            {
                switch (AppResources.ConfigurationManager.AppState.Identity.State)
                {
                    case UnifyModels.IdentityModel.IdentityState.SignedOut:
                        return Strings.T("PimPalStatusNotSignedIn");
                    case UnifyModels.IdentityModel.IdentityState.SigningIn:
                        return Strings.T("PimPalStatusSigningIn");
                    case UnifyModels.IdentityModel.IdentityState.SignedIn:
                        // Empty means there is no identity message, which lets CalStatusString1
                        // move on to the setup checks.
                        return "";
                    default:
                        // Any other identity state is unexpected and fails loudly.
                        throw new InvalidEnumArgumentException();
                }
            }
        }

        protected String SetupStatus
        {
            get
            {
                // Checks run in priority order and the first failing one supplies the message; an
                // empty result means setup is complete.
                if(BaseCalibrator == null) 
                    return Strings.T("PimPalStatusIpaNotConnected");
                if (!Authorised)
                    return Strings.T("PimPalStatusUnauthorized");
                if (!UnifyAppVersionIsOk)
                    return Strings.T("PimPalStatusSoftwareUpgradeRequired", "Unify App");
                if (!IpaAppVersionIsOk)
                    return Strings.T("PimPalStatusSoftwareUpgradeRequired", "iPA App");
                if (!ExtensionPossible)
                    return Strings.T("PimPalStatusExtensionNotPossible");
                if (!ModelSupported)
                    return Strings.T("PimPalStatusModelNotSupported");

                return "";
            }
        }
        
        public String CalStatusString1
        {
            get
            {
                // Takes the first non-blank message in this order: identity, setup, calibrator
                // state, missing quote, kit state. If none applies, the previous text is kept.
                m_calStatusString =
                    !String.IsNullOrWhiteSpace(IdentityStatus) ? IdentityStatus :
                    !String.IsNullOrWhiteSpace(SetupStatus) ? SetupStatus :
                    !String.IsNullOrWhiteSpace(CalibratorStateStatus) ? CalibratorStateStatus :
                    !QuoteReceived ? Strings.T("PimPalStatusQuoteNotRequested") :
                    !String.IsNullOrWhiteSpace(CalibratorKitStateStatus) ? CalibratorKitStateStatus :                    
                    m_calStatusString;
                // Reading this getter also updates CalStatusString2 and CalStatusString3 and
                // raises their change, so those two refresh only when this property is read.
                var (one, two, three) = SplitCalStatusString();
                CalStatusString2 = two;
                CalStatusString3 = three;

                RaisePropertyChanged(nameof(CalStatusString2));
                RaisePropertyChanged(nameof(CalStatusString3));

                return one;
            }
        }
        
        private (string One, string Two, string Three) SplitCalStatusString()
        {
            // Splits around the first ACE- code of four digits plus any following non-space
            // characters. For example, "Error ACE-1234b occurred" gives "Error ", "ACE-1234b" and
            // " occurred".
            Regex regex = new Regex(@"(.*?)(ACE-\d{4}\S*)(.*)");
            // Regex.Match throws on null; m_calStatusString starts as "" so it is never null
            // here.
            Match match = regex.Match(m_calStatusString);

            // Without a code, the whole text goes in the first part and the other two are empty.
            return match.Success ? (match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value) : (m_calStatusString, "", "");
        }
        public String CalStatusString2 { get; private set; }
        public String CalStatusString3 { get; private set; }

        protected void RaiseErrorNotification(Exception ex)
        {
            AppResources.Sentry.TrackEvent("Cal.PimPal.Error");                        
            // Needs BaseCal with at least one port for the title; a DeviceLockedException shows a
            // localized message instead of its own text.
            AppResources.NotificationManager.AddNotification(new UnifyNotifications.Notification(UnifyNotifications.NotificationType.CalibrationError, $"{Strings.T("Error_PimPalCalibrationError")} ({BaseCal.Ports[0].Name})", ex is DeviceLockedException ? Strings.T("Error_DeviceLockedMessage"): ex.Message, ex.StackTrace));
        }

        protected void RaiseBackgroundErrorNotification(Exception ex)
        {
            AppResources.Sentry.TrackEvent("Cal.PimPal.Error");
            // Uses the same event and title as RaiseErrorNotification, but goes to the background
            // list and always uses the exception's own message.
            AppResources.NotificationManager.AddBackgroundNotification(new UnifyNotifications.Notification(UnifyNotifications.NotificationType.CalibrationError, $"{Strings.T("Error_PimPalCalibrationError")} ({BaseCal.Ports[0].Name})", ex.Message, ex.StackTrace));
        }

        protected abstract void UpdateCommandsCanExecute();
    }
}

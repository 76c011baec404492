/*
 * Exposes the app-wide identity model to the UI: a sign-in/out command, its button text, a
 * signed-in flag and the user's details. The constructor subscribes to the model's
 * PropertyChanged, and OnIdentityPropertyChanged relays those changes as this view model's own
 * notifications. State-related updates and the SignedIn/SignedOut events go through the main
 * thread dispatcher, while the name, organisation and picture notifications are raised on the
 * thread that reported the change. Both what the command does and whether it is enabled depend on
 * the model's State.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.Platform;

namespace Gardezo.UnifyShared.ViewModels
{
    [Preserve(AllMembers = true)]
    public class IdentityViewModel : ViewModelBase
    {
        private RelayCommand m_signInOutCommand;

        public IdentityViewModel(ConfigurationManager configurationManager, FeatureManager featureManager)
        {
            Model = configurationManager.AppState.Identity;
            // Without this subscription the bound properties below would never refresh.
            Model.PropertyChanged += OnIdentityPropertyChanged;

            FeatureManager = featureManager;
        }

        Models.IdentityModel Model { get; set; }
        FeatureManager FeatureManager { get; set; }

        public event EventHandler SignedIn;
        public event EventHandler SignedOut;

        public RelayCommand SignInOutCommand
        {
            get
            {
                // Created lazily and cached, so RaiseCanExecuteChanged in
                // OnIdentityPropertyChanged reaches the same instance the view is bound to.
                return m_signInOutCommand ?? (m_signInOutCommand = new RelayCommand(async () =>
                {
                    if (Model.State == Models.IdentityModel.IdentityState.SignedIn)
                    {
                        // Sign-out happens only if the prompt resolves true.
                        if (await AppResources.Popupper.Prompt("SignOut", "SignOutPrompt", "Yes", "No"))
                        {
                            Model.SignOut(userInitiated: true);
                        }
                    }
                    else if (Model.State == Models.IdentityModel.IdentityState.SignedOut)
                    {
                        await Model.SignIn();
                    }
                },
                    () =>  Model.State == Models.IdentityModel.IdentityState.SignedOut));
            }
        }

        public string SignInOutText
        {
            get
            {
                // SigningIn has its own text; any state not listed gives an empty string.
                switch (Model.State)
                {
                    case Models.IdentityModel.IdentityState.SignedIn: return Strings.T("SignOut");
                    case Models.IdentityModel.IdentityState.SignedOut: return Strings.T("SignIn");
                    case Models.IdentityModel.IdentityState.SigningIn: return Strings.T("SigningIn");
                    default: return "";
                }
            }
        }

        public bool IsSignedIn
        {
            get { return Model.State == Models.IdentityModel.IdentityState.SignedIn; }
        }

        public string UserName
        {
            get { return Model.UserName; }
        }

        public string FullName
        {
            get { return Model.FullName; }
        }

        public string OrganisationName
        {
            get { return Model.OrganisationName; }
        }

        public string Picture
        {
            get { return Model.Picture; }
        }

        void OnIdentityPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty name means all properties changed, so it is handled like a State
            // change.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "State")
            {
                // The notifications, the CanExecute refresh and the SignedIn/SignedOut events run
                // through the main thread dispatcher, so bindings and event handlers see them on
                // the main thread.
                AppResources.MainThreadDispatcher.Invoke(() =>
                {
                    RaisePropertyChanged("SignInOutText");
                    RaisePropertyChanged("IsSignedIn");
                    SignInOutCommand.RaiseCanExecuteChanged();

                    // SignedIn or SignedOut is raised on every State notification made while in
                    // that state, not only on transitions; SigningIn raises neither.
                    if (Model.State == Models.IdentityModel.IdentityState.SignedIn)
                    {
                        SignedIn?.Invoke(this, EventArgs.Empty);
                    }
                    else if (Model.State == Models.IdentityModel.IdentityState.SignedOut)
                    {
                        SignedOut?.Invoke(this, EventArgs.Empty);
                    }
                });
            }

            // These relays run on the thread that raised the model's event, not through the
            // dispatcher.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "UserName")
            {
                RaisePropertyChanged("UserName");
            }

            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "FullName")
            {
                RaisePropertyChanged("FullName");
            }

            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "OrganisationName")
            {
                RaisePropertyChanged("OrganisationName");
            }

            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "Picture")
            {
                RaisePropertyChanged("Picture");
            }
        }
    }
}

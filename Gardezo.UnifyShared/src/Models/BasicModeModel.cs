/*
 * Holds the settings of a named basic mode as an IChannelParent: its trigger, links to app and
 * user state, and its tag and group lists. Created with the AllContinuous trigger, so IsContinuous
 * starts true.
 */
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Interfaces;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using GalaSoft.MvvmLight;

namespace Gardezo.UnifyShared.Models
{
    public class BasicModeModel : ObservableObject, IChannelParent
    {
        public BasicModeModel(AppStateModel appState, UserStateModel userState, string name)
        {
            Name = name;
            Trigger = Trigger.AllContinuous;
            AppState = appState;
            UserState = userState;

            Tags = new ObservableCollection<string>();
            Groups = new List<string>();
        }

        public string Name { get; set; }
        public Trigger Trigger { get; set; }
        /// <summary>
        /// True for the two continuous triggers, AllContinuous and SelectedContinuous, and false
        /// for every other trigger.
        /// </summary>
        public bool IsContinuous
        {
            get
            {
                return Trigger == Trigger.AllContinuous || Trigger == Trigger.SelectedContinuous;
            }
        }

        /// <summary>
        /// Always reports not running, whatever the trigger is.
        /// </summary>
        public bool Running => false;
        public AppStateModel AppState { get; private set; }
        public UserStateModel UserState { get; private set; }

        /// <summary>
        /// Tags raises collection-change notifications for bound views, while Groups is a plain
        /// list that raises none.
        /// </summary>
        public ObservableCollection<string> Tags { get; private set; }

        public List<string> Groups { get; private set; }
    }
}

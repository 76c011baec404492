/*
 * Declares the mode's name, trigger, run state, shared app and user state, tags and groups that a
 * channel reads, with change notification.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;

namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// What a channel reads from the mode that holds it.
    /// </summary>
    public interface IChannelParent : INotifyPropertyChanged
    {
        string Name { get; set; }

        /// <summary>
        /// Name and Trigger can be set through the channel as well as read.
        /// </summary>
        Trigger Trigger { get; set; }

        bool IsContinuous { get; }

        bool Running { get; }

        AppStateModel AppState { get; }

        UserStateModel UserState { get; }

        ObservableCollection<string> Tags { get; }

        List<string> Groups { get; }
    }
}

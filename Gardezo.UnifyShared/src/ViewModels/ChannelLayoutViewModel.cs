/*
 * Wraps one ChannelLayout value for display, deriving an icon resource key from the enum member's
 * name, and starts every instance disabled.
 */
using GalaSoft.MvvmLight;
using Gardezo.Platform;
using System;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyShared.ViewModels
{
    [Gardezo.Platform.Preserve(AllMembers = true)]
    public class ChannelLayoutViewModel : ObservableObject
    {
        public ChannelLayoutViewModel(ChannelLayout orientation)
        {
            this.Orientation = orientation;
            // The key is the fixed prefix followed by the member's name exactly; for an undefined
            // numeric value Enum.GetName returns null, which interpolates as empty and leaves only
            // the prefix.
            this.IconResourceId = $"iconLayout{Enum.GetName(typeof(ChannelLayout), orientation)}";
            this.IsEnabled = false;
        }

        public ChannelLayout Orientation { get; private set; }

        public string IconResourceId { get; private set; }

        public bool IsEnabled { get; set; }
    }
}

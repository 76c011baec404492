/*
 * Message that asks a receiver to offer a choice made of a title, a cancel option, a destructive
 * option and further buttons. It is sent through MVVM Light messaging, and its callback takes a
 * string from whoever handles it. The base notification text is null, so all content travels in
 * this type's properties.
 */
using Gardezo.Platform;
using GalaSoft.MvvmLight.Messaging;
using System;

namespace Gardezo.UnifyShared.ViewModels
{
    [PreserveAttribute(AllMembers = true)]
    public class ActionRequest : NotificationMessageAction<string>
    {
        public ActionRequest(string title, string cancel, string destruction, string[] buttons, Action<string> callback) :
            base(null, callback)
        {
            Title = title;
            Cancel = cancel;
            Destruction = destruction;
            Buttons = buttons;
        }

        public string Title { get; private set; }
        public string Cancel { get; private set; }
        public string Destruction { get; private set; }
        public string[] Buttons { get; private set; }
    }
}

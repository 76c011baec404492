/*
 * A notification record with a type, title, summary and optional details, plus the event arguments
 * raised when one is added. ToString formats it for logging and adds a tab-indented details line
 * only when details are present.
 */
using System;
using System.Linq;

namespace Gardezo.BPIM
{
    // These notification enumerations were taken from the Portal.
    /// <summary>
    /// ID is assigned by NotificationManager when the notification is added; any value set before
    /// that is overwritten.
    /// </summary>
    public class Notification
    {
        public Notification(NotificationType type, string title, string summary, string details)
        {
            this.Type = type;
            this.Title = title;
            this.Summary = summary;
            this.Details = details;
        }

        public int ID
        {
            get;
            set;
        }

        public NotificationType Type
        {
            get;
            set;
        }

        public string Title
        {
            get;
            set;
        }

        public string Summary
        {
            get;
            set;
        }

        public string Details
        {
            get;
            set;
        }

        public override string ToString()
        {
            // Chooses the shorter format when Details is null or empty. Otherwise the details
            // appear on a second line after CRLF and a tab, for example "Notification [Error] Tx:
            // Failed" followed by "\tOverpower".
            return string.Format(string.IsNullOrEmpty(this.Details) ? "Notification [{0}] {1}: {2}" : "Notification [{0}] {1}: {2}\r\n\t{3}", this.Type, this.Title, this.Summary, this.Details);
        }
    }

    public class NotificationAddedEventArgs : EventArgs
    {
        public NotificationAddedEventArgs(Notification n)
        {
            this.Notification = n;
        }

        public Notification Notification
        {
            get;
            private set;
        }
    }
}

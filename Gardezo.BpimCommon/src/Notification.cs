/*
 * Holds a user notification with a type, title, summary and optional details. Id is not set by the
 * constructor and stays 0 until assigned.
 */
using System;

namespace Gardezo.BpimCommon
{
    public class Notification
    {
        public Notification(NotificationType type, string title, string summary, string details = "")
        {
            Type = type;
            Title = title;
            Summary = summary;
            Details = details;
        }

        public int Id { get; set; }
        public NotificationType Type { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string Details { get; set; }

        /// <summary>
        /// Null or empty Details gives one line; otherwise the details follow on a new line,
        /// indented by a tab.
        /// </summary>
        public override string ToString() => String.Format(string.IsNullOrEmpty(Details) ? "Notification [{0}] {1}: {2}" : "Notification [{0}] {1}: {2}\r\n\t{3}", Type, Title, Summary, Details);       
    }
}

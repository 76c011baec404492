/*
 * Holds a notification with title, summary and details texts, each with an optional parameter
 * array, plus an id, a dialog flag, a count and a creation time string.
 */
using System;

namespace Gardezo.IpaCommon
{
    [Serializable]
    public class Notification
    {
        /// <summary>
        /// Chains to the parameterless constructor first, so the defaults are set before the four
        /// texts are assigned.
        /// </summary>
        public Notification(NotificationType type, string title, string summary, string details) : this()
        {
            Type = type;
            Title = title;
            Summary = summary;
            Details = details;
        }

        public Notification()
        {
            DisplayDialog = true;
            Number = 1;
            // Stamps the local creation time as a long date plus a short time, both formatted with
            // the current culture.
            DateAndTime = DateTime.Now.ToLongDateString() + ", " + DateTime.Now.ToShortTimeString();
        }

        public int Id { get; set; }

        public bool DisplayDialog { get; set; }

        public NotificationType Type { get; set; }
        public string Title { get; set; }
        public object[] TitleParameters { get; set; } = null;
        public string Summary { get; set; }
        public object[] SummaryParameters { get; set; } = null;
        public string Details { get; set; }
        public object[] DetailsParameters { get; set; } = null;
        public string DateAndTime { get; set; }
        public int Number { get; set; }
    }
}

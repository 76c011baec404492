/*
 * Keeps a locked, size-limited list of notifications and raises events as they are added, removed
 * or cleared. Foreground notifications are stamped and marked pending and raise both Added and
 * Alert; background ones raise only their own event. Exceptions become notifications through
 * AddSystemExceptonNotification, which also reports them to Sentry. Readers get snapshot copies,
 * so callers can loop over them and remove entries at the same time.
 */
using Gardezo.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Gardezo.UnifyShared.Notifications
{
    public class NotificationManager
    {
        public event EventHandler<EventArgs<Notification>> NotificationAlert;
        public event EventHandler<EventArgs<Notification>> NotificationAdded;
        public event EventHandler<EventArgs<Notification>> BackgroundNotificationAdded;
        public event EventHandler<EventArgs<Notification>> NotificationRemoved;
        public event EventHandler<EventArgs<Notification>> BackgroundNotificationRemoved;
        public event EventHandler NotificationsCleared;

        /// <summary>
        /// Copies the list under the lock, so callers can iterate the copy while other threads add
        /// or remove entries.
        /// </summary>
        public Notification[] Notifications
        {
            get
            {
                lock (m_notifications)
                {
                    return m_notifications.ToArray();
                }
            }
        }

        private readonly TimeSpan MAX_AGE = TimeSpan.FromDays(10);
        private readonly int MAX_COUNT = 100;

        private List<Notification> m_notifications = new List<Notification>();

        public NotificationManager()
        {

        }

        public void AddSystemExceptonNotification(
            object exceptionObject, 
            bool isTerminating = false,
            bool isBackground = false,
            string title = "Error_SystemException_Title",
            bool automaticallyReported = true,
            bool showMessageBox = true)
        {
            // Used in the message: an exception with an inner exception shows the inner message,
            // any other exception shows its own message, and a non-exception object shows its
            // ToString text.
            Exception ex = exceptionObject as Exception;

            Notification notification = new Notification(
                NotificationType.Error,
                title,
                ex != null ? (ex.InnerException != null ? ex.InnerException.Message : ex.Message) : exceptionObject.ToString(),
                ex != null ? ex.ToString() : null);

            Console.WriteLine("[NotificationManager] {0}", notification);

            // Log to Sentry
            Dictionary<string, string> extra = new Dictionary<string, string>()
            {
                { "Title", title },
                { "IsTerminating", isTerminating.ToString() },
                { "IsBackground", isBackground.ToString() }
            };
            // For an AggregateException holding two inner exceptions, the extra data gains keys
            // InnerException_0 and InnerException_1.
            if (exceptionObject is AggregateException aggregateException)
            {
                int index = 0;
                foreach (Exception inner in aggregateException.InnerExceptions)
                {
                    extra.Add($"InnerException_{index}", inner.ToString());
                    index++;
                }
            }
            // An error that is not reported automatically is only recorded as a notification.
            if (automaticallyReported)
                AppResources.Sentry.TrackError(ex, extra);

            // Without a message box the notification is added in the background.
            if (isBackground || !showMessageBox)
            {
                AddBackgroundNotification(notification);
            }
            else
            {
                AddNotification(notification);
            }
        }

        /// <summary>
        /// Only this path sets Created and IsPending; background notifications are inserted with
        /// whatever values they already carry.
        /// </summary>
        public void AddNotification(Notification n)
        {
            n.Created = DateTime.UtcNow;
            n.IsPending = true;
            InsertNotification(n);
            NotificationAdded?.Invoke(this, new EventArgs<Notification>(n));
            NotificationAlert?.Invoke(this, new EventArgs<Notification>(n));
        }

        public void AddBackgroundNotification(Notification n)
        {
            InsertNotification(n);
            BackgroundNotificationAdded?.Invoke(this, new EventArgs<Notification>(n));
        }

        public void RemoveNotification(Notification n)
        {
            lock (m_notifications)
            {
                // Removing an entry not in the list is harmless, and the removed event is still
                // raised for it.
                if (m_notifications.Contains(n))
                {
                    m_notifications.Remove(n);
                }
            }

            // The event is chosen by IsClearable, not by which Add method inserted the
            // notification.
            if (n.IsClearable)
            {
                NotificationRemoved?.Invoke(this, new EventArgs<Notification>(n));
            }
            else
            {
                BackgroundNotificationRemoved?.Invoke(this, new EventArgs<Notification>(n));
            }
        }

        /// <summary>
        /// Removes entries from m_notifications in place, so every caller keeps locking the same
        /// object.
        /// </summary>
        public void ClearNotifications()
        {
            lock (m_notifications)
            {
                // Only clearable notifications are removed; the others remain in the list, and no
                // per-item removed events are raised.
                m_notifications.RemoveAll(n => n.IsClearable);
            }

            NotificationsCleared?.Invoke(this, EventArgs.Empty);
        }

        public void RemoveExpiredNotifications()
        {
            // With MAX_AGE of ten days, anything created more than ten days before now is removed.
            DateTime expiryTime = DateTime.UtcNow - MAX_AGE;
            // Loops over the snapshot copy, so removing entries does not change the collection
            // being enumerated.
            foreach (Notification n in Notifications)
            {
                if (n.Created < expiryTime)
                {
                    RemoveNotification(n);
                }
            }
        }

        public void Save(string fileName)
        {
            // The snapshot is taken under the lock, but the file is written outside it; each entry
            // is followed by a blank line.
            using (StreamWriter sw = new StreamWriter(fileName))
            {
                foreach (var n in Notifications)
                {
                    sw.Write(n?.ToString() + "\n\n");
                }
            }
        }

        public void InsertNotification(Notification n)
        {
            lock (m_notifications)
            {
                // Once the list holds MAX_COUNT entries, the oldest one is dropped first, so it
                // never grows past 100. The nested lock in RemoveNotification succeeds because a
                // thread may re-enter a lock it already holds.
                if (m_notifications.Count == MAX_COUNT)
                {
                    RemoveNotification(m_notifications[0]);
                }

                m_notifications.Add(n);
            }
        }
    }
}

/*
 * Keeps the notifications in a dictionary keyed by an ID it assigns itself, and uses a private
 * lock for every read and write of that dictionary. Each add, remove and clear changes the
 * dictionary under the lock, then raises its event outside the lock; an add also logs the
 * notification first. Readers get a list snapshot instead of the live collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirotix.Platform;

namespace Gardezo.BPIM
{
    /// <summary>
    /// Class to manage interactions with the portal in a thread-safe manner
    /// </summary>
    /// <remarks>
    /// Instances of this class are thread-safe
    /// </remarks>
    public class NotificationManager
    {
        private Dictionary<int, Notification> m_notifications = new Dictionary<int, Notification>();
        private ILogger m_logger;

        /// <summary>
        /// threading synchronization object
        /// </summary>
        private object m_lock = new object();
        /// <summary>
        /// Increases by one for each add and is never reset, so IDs are not reused after a removal
        /// or a clear.
        /// </summary>
        private int m_nextId = 0;

        public NotificationManager(ILogger logger)
        {
            m_logger = logger;
        }

        /// <summary>
        /// Logging is skipped when no logger was supplied.
        /// </summary>
        private void Log(string format, params object[] args)
        {
            if (m_logger != null)
                m_logger.Log(format, args);
        }

        /// <summary>
        /// Occurs when a notification is added
        /// </summary>
        public event EventHandler<NotificationAddedEventArgs> NotificationAdded;

        public event EventHandler<NotificationRemovedEventArgs> NotificationRemoved;

        public event EventHandler NotificationsCleared;

        /// <summary>
        /// A new list made under the lock on each call. Its order follows the dictionary's
        /// enumeration, which is not guaranteed to match ID order.
        /// </summary>
        public List<Notification> Notifications
        {
            get
            {
                lock (this.m_lock)
                {
                    return this.m_notifications.Values.ToList();
                }
            }
        }

        public void AddNotification(Notification n)
        {
            lock (this.m_lock)
            {
                // The ID is assigned and stored in one locked step, so two threads adding at once
                // cannot get the same ID.
                n.ID = m_nextId++;
                this.m_notifications[n.ID] = n;
            }

            // Logging and the event happen after the lock is released, so handlers can call back
            // into this manager.
            Log(n.ToString());

            this.OnNotificationAdded(new NotificationAddedEventArgs(n));
        }

        public void RemoveNotification(int id)
        {
            lock (this.m_lock)
            {
                this.m_notifications.Remove(id);
            }

            // Raised even when no notification had that ID.
            this.OnNotificationRemoved(new NotificationRemovedEventArgs(id));
        }

        public void ClearNotifications()
        {
            lock (this.m_lock)
            {
                this.m_notifications.Clear();
            }

            // Raised even when the collection was already empty.
            this.OnNotificationsCleared(EventArgs.Empty);
        }

        private void OnNotificationAdded(NotificationAddedEventArgs e)
        {
            EventHandler<NotificationAddedEventArgs> h = this.NotificationAdded;
            if (h != null)
            {
                h(this, e);
            }
        }

        private void OnNotificationRemoved(NotificationRemovedEventArgs e)
        {
            EventHandler<NotificationRemovedEventArgs> h = this.NotificationRemoved;
            if (h != null)
            {
                h(this, e);
            }
        }

        private void OnNotificationsCleared(EventArgs e)
        {
            EventHandler h = this.NotificationsCleared;
            if (h != null)
            {
                h(this, e);
            }
        }
    }

    public class NotificationRemovedEventArgs : EventArgs
    {
        public NotificationRemovedEventArgs(int id)
        {
            this.ID = id;
        }

        public int ID
        {
            get;
            private set;
        }
    }
}

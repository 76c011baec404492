/*
 * Keeps the current notifications in memory, gives each an id, logs it by severity and raises
 * events so listeners can mirror additions, removals and clears. The dictionary and the id counter
 * are guarded by one lock, while logging and event raising happen after the lock is released, on
 * the calling thread. Readers get a copied list, so they can iterate it while other threads change
 * the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.BpimCommon;
using Gardezo.Platform;

namespace Gardezo.BpimBackEnd
{
    public class NotificationAddedEventArgs : EventArgs
    {
        public NotificationAddedEventArgs(Notification n)
        {
            Notification = n;
        }

        public Notification Notification { get; private set; }
    }

    public class NotificationRemovedEventArgs : EventArgs
    {
        public NotificationRemovedEventArgs(int id)
        {
            ID = id;
        }

        public int ID { get; private set; }
    }

    public class NotificationManager
    {
        public NotificationManager(ILevelledLogger logger)
        {
            m_logger = logger;
        }

        public event EventHandler<NotificationAddedEventArgs> NotificationAdded;
        public event EventHandler<NotificationRemovedEventArgs> NotificationRemoved;
        public event EventHandler NotificationsCleared;

        private ILevelledLogger m_logger;
        private int m_nextId;
        private readonly object m_lock = new object();
        private readonly Dictionary<int, Notification> m_notifications = new Dictionary<int, Notification>();

        public List<Notification> Notifications
        {
            get
            {
                lock (m_lock)
                {
                    // ToList copies the values while the lock is held; no order is guaranteed for
                    // the copy.
                    return m_notifications.Values.ToList();
                }

            }
        }

        public void AddNotification(Notification n)
        {
            lock (m_lock)
            {
                // Ids start at 0 and rise by one per call, overwriting any id that n already
                // carried.
                n.Id = m_nextId++;
                m_notifications[n.Id] = n;
            }

            switch (n.Type)
            {
                case NotificationType.Error:
                case NotificationType.Warning:
                    // Errors and warnings share the warning level; with a null logger nothing is
                    // logged, but the event is still raised.
                    m_logger?.LogWarning(n.ToString());
                    break;

                case NotificationType.Message:
                case NotificationType.Advisory:
                    m_logger?.LogInfo(n.ToString());
                    break;

                default:
                    break;
            }

            OnNotificationAdded(new NotificationAddedEventArgs(n));
        }

        public void RemoveNotification(int id)
        {
            lock (m_lock)
            {
                // Removing an id that is not present changes nothing, yet the removal event is
                // still raised for it.
                m_notifications.Remove(id);
            }

            OnNotificationRemoved(new NotificationRemovedEventArgs(id));
        }

        public void ClearNotifications()
        {
            lock (m_lock)
            {
                m_notifications.Clear();
            }
            OnNotificationsCleared(EventArgs.Empty);
        }

        private void OnNotificationAdded(NotificationAddedEventArgs e)
        {
            NotificationAdded?.Invoke(this, e);
        }

        private void OnNotificationRemoved(NotificationRemovedEventArgs e)
        {
            NotificationRemoved?.Invoke(this, e);
        }

        private void OnNotificationsCleared (EventArgs e)
        {
            NotificationsCleared?.Invoke(this, e);
        }
    }
}

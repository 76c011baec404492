/*
 * Gives the rest of the server one entry point for notifications. It owns a single
 * NotificationManager and passes every call to it. The NotificationManager property exposes that
 * instance so callers can subscribe to its added, removed and cleared events.
 */
using System.Collections.Generic;
using Mirotix.Platform;

namespace Gardezo.BPIM
{
    class PortalClient
    {
        private NotificationManager m_notificationManager;

        public PortalClient(ILogger logger)
        {
            m_notificationManager = new NotificationManager(logger);
        }

        public NotificationManager NotificationManager { get { return m_notificationManager; } }

        public List<Notification> GetNotifications()
        {
            return this.m_notificationManager.Notifications;
        }

        public void AddNotification(Notification n)
        {
            this.m_notificationManager.AddNotification(n);
        }
        
        public void RemoveNotification(int id)
        {
            this.m_notificationManager.RemoveNotification(id);
        }

        public void ClearNotifications()
        {
            this.m_notificationManager.ClearNotifications();
        }

    }
}

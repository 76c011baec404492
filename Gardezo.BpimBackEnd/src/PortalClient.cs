/*
 * Thin facade that creates and owns a NotificationManager for the given logger and forwards the
 * notification calls to it unchanged. Callers that need the added, removed and cleared events
 * subscribe through the NotificationManager property, since this class raises none of its own.
 */
using Gardezo.BpimCommon;
using Gardezo.BpimCore;
using Gardezo.Platform;
using System.Collections.Generic;

namespace Gardezo.BpimBackEnd
{
    class PortalClient
    {
        public PortalClient (ILevelledLogger logger)
        {
            m_notificationManager = new NotificationManager(logger);
        }

        NotificationManager m_notificationManager;

        public NotificationManager NotificationManager
        {
            get { return m_notificationManager; }
        }

        #region Notifications

        /// <summary>
        /// Return list of notifications
        /// </summary>
        public List<Notification> GetNotifications()
        {
            // This is the manager's copied list, so changing it does not change the stored
            // notifications.
            return m_notificationManager.Notifications;
        }

        public void AddNotification(Notification n)
        {
            m_notificationManager.AddNotification(n);
        }

        public void RemoveNotification(int id)
        {
            m_notificationManager.RemoveNotification(id);
        }

        public void ClearNotifications()
        {
            m_notificationManager.ClearNotifications();
        }

        #endregion
    }
}

using Gardezo.UnifyShared.Notifications;
using System.Collections.Generic;

namespace Gardezo.UnifyShared.Data
{
    /// <summary>Result from the upgrade method in an IndexUpgrader.</summary>
    public class UpgradeResult
    {
        public UpgradeResult(bool success, bool modified)
            : this(success, modified, null)
        {
        }

        /// <summary>
        /// A result built only from notifications counts as failed and unmodified.
        /// </summary>
        public UpgradeResult(params Notification[] notifications)
            : this(false, false, notifications)
        {
        }

        public UpgradeResult(bool success, bool modified, params Notification[] notifications)
        {
            Success = success;
            Modified = modified;
            // When the params array is null, Notifications is left empty.
            if (notifications != null)
                Notifications.AddRange(notifications);
        }

        /// <summary>True if the upgrade worked.</summary>
        public bool Success { get; private set; }

        /// <summary>True if the index was at least partially updated.</summary>
        public bool Modified { get; private set; }

        /// <summary>
        /// The list is created here, so it is never null, even when no notifications are given.
        /// </summary>
        public readonly List<Notification> Notifications = new List<Notification>();
    }
}

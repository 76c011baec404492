/*
 * Notification addressed to an organization and optionally to one user, with type, text, JSON
 * metadata, creation and optional expiration times, and a read flag.
 */
using System;

namespace Gardezo.NimbusCommon.Models
{
    public class Notification
    {
        public int Id { get; set; }

        public NotificationType Type { get; set; }

        public string? Title { get; set; }

        public string? Description { get; set; }

        public string? MetadataJson { get; set; }

        public DateTime Created { get; set; }

        public DateTime? Expiration { get; set; }

        public bool IsRead { get; set; }

        public int? OrganizationId { get; set; }

        public Organization Organization { get; set; } = null!;

        public int? UserId { get; set; }

        public User? User { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy: Id and every value are copied, while Organization
        /// and User still reference the same objects.
        /// </summary>
        public Notification Clone()
        {
            return (Notification)this.MemberwiseClone();
        }
    }
}

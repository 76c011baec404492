/*
 * Links one device to one organization, recording when the registration was created, the last
 * known position and sighting time, and the last user. The coordinates, times and LastUserId are
 * nullable, so they can stay empty.
 */
using System;

namespace Gardezo.NimbusCommon.Models
{
    public class DeviceRegistration
    {
        public int Id { get; set; }
        public double? LastSeenLatitude { get; set; }
        public double? LastSeenLongitude { get; set; }
        public DateTime? LastSeenTime { get; set; }
        public DateTime? LastUserTime { get; set; }
        public DateTime Created { get; set; }

        public int OrganizationId { get; set; }

        public Organization Organization { get; set; } = null!;

        public int DeviceId { get; set; }

        public Device Device { get; set; } = null!;

        public int? LastUserId { get; set; }

        public User? LastUser { get; set; }
    }
}

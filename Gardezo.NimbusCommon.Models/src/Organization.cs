/*
 * Organization with its name, logo, creation time and optional deletion time, plus its payments
 * account, device registrations, discounts, users, invitations, notifications and products.
 * PreviewGroups and Roles are each kept as a single string, and GetIsIncluded reads the preview
 * groups through GetPreviewGroups. The lists are initialised with null!, so they stay null until
 * loaded or assigned.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.NimbusCommon.Models
{
    public class Organization
    {
        public int Id { get; set; }
        public string Name { get; set; } = null!;
        public string? LogoPath { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Deleted { get; set; }
        public string? DeletionFeedback { get; set; }
        public string PreviewGroups { get; set; } = null!;
        public string? CertificateTemplateName { get; set; }
        public string Roles { get; set; } = null!;

        public Account Payments { get; set; } = null!;
        public List<DeviceRegistration> DeviceRegistrations { get; set; } = null!;
        public List<Discount> Discounts { get; set; } = null!;
        public List<User> Users { get; set; } = null!;
        public List<UserInvitation> UserInvitations { get; set; } = null!;
        public List<Notification> Notifications { get; set; } = null!;
        public List<Product> Products { get; set; } = null!;
    }
}

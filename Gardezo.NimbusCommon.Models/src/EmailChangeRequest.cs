/*
 * Request to change a user's email from OldEmail to NewEmail, with a token, creation and
 * expiration times, and a nullable confirmation time.
 */
using System;

namespace Gardezo.NimbusCommon.Models
{
    public class EmailChangeRequest
    {
        public int Id { get; set; }
        public DateTime Created { get; set; }
        public string OldEmail { get; set; } = null!;
        public string NewEmail { get; set; } = null!;
        public DateTime Expiration { get; set; }
        public DateTime? ConfirmationDate { get; set; }
        public string Token { get; set; } = null!;

        public int UserId { get; set; }
        public User User { get; set; } = null!;
    }
}

/*
 * Email address collected together with its creation time.
 */
using System;

namespace Gardezo.NimbusCommon.Models
{
    public class LaunchInterestEmail
    {
        public int Id { get; set; }
        public string? Email { get; set; }
        public DateTime Created { get; set; }
    }
}

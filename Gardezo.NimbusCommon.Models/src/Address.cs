/*
 * Postal address; only State is declared non-nullable, and every other part may be null.
 */
namespace Gardezo.NimbusCommon.Models
{
    public class Address
    {
        public int Id { get; set; }
        public string? CountryCode { get; set; }
        public string State { get; set; } = null!;
        public string? City { get; set; }
        public string? Street { get; set; }
        public string? ZipCode { get; set; }

    }
}

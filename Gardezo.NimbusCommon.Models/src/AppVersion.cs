/*
 * Named application entry with its minimum version kept as free text.
 */
namespace Gardezo.NimbusCommon.Models
{
    public class AppVersion
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? MinimumVersion { get; set; }
    }
}

/*
 * Row tying an organization's verification and DUT serial number to its result, with the full
 * model kept as serialized JSON text in ModelJson.
 */
using Gardezo.PimPalClient;

namespace Gardezo.NimbusCommon.Models
{
    public class CalibrationReadModel
    {
        public int Id { get; set; }

        public int OrganizationId { get; set; }

        public int PimPalVerificationId { get; set; }

        public string DutSerialNumber { get; set; } = null!;

        public VerificationResultCode? Result { get; set; }

        public string ModelJson { get; set; } = null!;
    }
}

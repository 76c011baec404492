/*
 * Flat row describing a paid calibration: the organization and its billing details, how it paid,
 * the amount, and the calibrated DUT with its date. The card fields are nullable, so rows for
 * other payment sources can leave them empty.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Gardezo.NimbusCommon.Models
{
    public class CalibrationPurchaseReadModel
    {
        public int Id { get; set; }

        public int OrganizationId { get; set; }
        public string OrganizationName { get; set; } = null!;
        public string Country { get; set; } = null!;
        public string State { get; set; } = null!;

        public string BillingEmail { get; set; } = null!;

        public PaymentSources PaymentSource { get; set; }
        public string? NavId { get; set; }
        public CreditCardSource? CreditCardSource { get; set; }
        public int? CreditCardExpirationYear { get; set; }
        public int? CreditCardExpirationMonth { get; set; }

        /// <summary>
        /// Maps the column as decimal(18,2), so stored amounts keep at most two fractional digits.
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal Amount { get; set; }

        public string DutModel { get; set; } = null!;
        public string DutSerialNumber { get; set; } = null!;
        public DateTime CalibrationDate { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.NimbusCommon.Models
{
    /// <summary>
    /// Billing record for one organization. Credit-account figures are derived from the loaded
    /// Transactions and the credit limit.
    /// </summary>
    public class Account
    {
        public int Id { get; set; }

        /// <summary>
        /// A Customer CustomerId returned by Stripe API
        /// </summary>
        public string? StripeCustomerId { get; set; }

        /// <summary>
        /// True if there are is at least one sourc and most recent payment was failed.
        /// </summary>
        public bool Delinquent { get; set; }

        /// <summary>
        /// True if there is at least one dispute in LOST status associated with this account
        /// </summary>
        public bool LostDispute { get; set; }

        public PaymentSources PaymentSource { get; set; }

        public CreditCard? CreditCard { get; set; }

        /// <summary>
        /// Email that will be used for invoices
        /// </summary>
        public string? BillingEmail { get; set; }
        public string? ShippingEmail { get; set; }

        public Address? BillingAddress { get; set; }
        public Address? ShippingAddress { get; set; }

        /// <summary>
        /// Nav End Customer No
        /// </summary>
        public string? NavId { get; set; }

        public CreditAccountStatus NavCreditStatus { get; set; }
        public decimal? NavCreditLimit { get; set; }
        public decimal? NavCreditThreshold { get; set; }
        /// <summary>
        /// Credit left to spend: approved credits minus approved purchases, plus the limit. For
        /// example, credits 500, purchases 200 and limit 1000 give 1300. A null limit counts as 0.
        /// </summary>
        public decimal CreditBalance
        {
            get
            {
                return SumCreditAccountCredits() - SumCreditAccountDebits() + (NavCreditLimit ?? 0);
            }
        }
        /// <summary>
        /// Unpaid purchases net of credits, floored at zero. For example, purchases 200 against
        /// credits 500 give 0, not -300. The credit limit is not used here.
        /// </summary>
        public decimal CreditBalanceDue
        {
            get
            {
                var due = SumCreditAccountDebits() - SumCreditAccountCredits();

                if (due < 0)
                {
                    return 0;
                }

                return due;
            }
        }
        /// <summary>
        /// Any non-Good status stored in NavCreditStatus wins outright. Only a Good account is
        /// downgraded from its computed balance.
        /// </summary>
        public CreditAccountStatus CreditStatus
        {
            get
            {
                if (NavCreditStatus != CreditAccountStatus.Good)
                {
                    return NavCreditStatus;
                }
                else
                {
                    // Having no limit at all counts as Hold, even when the balance is positive.
                    if (NavCreditLimit == null || CreditBalance <= 0)
                    {
                        return CreditAccountStatus.Hold;
                    }
                    else
                    {
                        // A balance equal to the threshold already counts as Low. With no
                        // threshold set, the status stays Good.
                        if (NavCreditThreshold != null && CreditBalance <= NavCreditThreshold)
                        {
                            return CreditAccountStatus.Low;
                        }
                        else
                        {
                            return CreditAccountStatus.Good;
                        }
                    }
                }

            }
        }
        /// <summary>
        /// Lazy loaded data
        /// </summary>
        public List<Transaction> Transactions { get; set; } = null!;

        public int OrganizationId { get; set; }

        public virtual Organization Organization { get; set; } = null!;

        private decimal SumCreditAccountCredits()
        {
            // If there are no transactions, return zero
            if (Transactions == null)
            {
                return 0m;
            }

            return Transactions
                // Filter transactions where the payment source is CreditAccount and transaction is approved
                .Where(t => t.PaymentSource == PaymentSources.CreditAccount && t.Type.ToLower() == "credit" && t.Status.ToLower() == "approved")

                // Select the amounts from these filtered transactions
                .Select(t => t.Amount)
                .DefaultIfEmpty(0m) // Default to zero if no transactions match
                .Sum(); // Sum the amounts
        }

        private decimal SumCreditAccountDebits()
        {
            // If there are no transactions, return zero
            if (Transactions == null)
            {
                return 0m;
            }

            return Transactions
                // Filter transactions where the payment source is CreditAccount and transaction is approved
                .Where(t => t.PaymentSource == PaymentSources.CreditAccount && t.Type.ToLower() == "purchase" && t.Status.ToLower() == "approved")

                // Select the amounts from these filtered transactions
                .Select(t => t.Amount)
                .DefaultIfEmpty(0m) // Default to zero if no transactions match
                .Sum(); // Sum the amounts

        }
    }
}

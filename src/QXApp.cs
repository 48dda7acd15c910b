/*
 * Holds one process-wide tax rate, starting at zero, which SetTaxRate or the public setter
 * replaces for every caller.
 */
using Microsoft.AspNetCore.Localization;
using System.ComponentModel.DataAnnotations;

namespace CYTEVIO
{
    public static class QXApp
    {
        public static void SetTaxRate(decimal rate)
        {
            TaxRate = rate;
        }

        public static decimal TaxRate { get; set; } = 0.0M;//Default tax rate



    }
}

/*
 * Formats numbers for display, treating zero as blank and using a thousands-separated pattern
 * unless the caller passes one. Each overload takes the caller's format or the matching default,
 * then formats with the given culture or InvariantCulture. The defaults are static settable
 * properties shared by every caller, so changing one affects all later calls that rely on it;
 * SetCulture only replaces DefCulture.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using QXLib;

namespace CYTEVIO
{
    public static class QXFormat
    {
        public static int DefDecimalPoint { get; set; } = 2;

        /// <summary>
        /// #,# groups thousands and .00 forces two decimals, so 1234.5 becomes "1,234.50" and 0.5
        /// becomes ".50", since # prints no leading zero.
        /// </summary>
        public static string DefDecimalFormat { get; set; } = "#,#.00";

        public static string DefIntFormat { get; set; } = "#,#";

        public static CultureInfo DefCulture { get; set; } = CultureInfo.CreateSpecificCulture("en");




        public static void SetCulture(CultureInfo cul)
        {
            QXFormat.DefCulture = cul;

        }





        public static string ToString(decimal value, string format = "", CultureInfo? cul = null)
        {
            var fmt = DefDecimalFormat;
            if (!string.IsNullOrEmpty(format))
            {
                fmt = format;
            }
            // Zero of any scale, such as 0.00M, equals 0 and returns an empty string.
            if (value != 0.0M)
            {
                if (cul == null)
                {
                    // A null culture falls back to InvariantCulture rather than DefCulture, giving
                    // comma grouping and a dot decimal point.
                    return value.ToString(fmt, CultureInfo.InvariantCulture);
                }
                else
                {
                    return value.ToString(fmt, cul);
                }
            }
            return "";
        }

        public static string ToString(int value, string format = "", CultureInfo? cul = null)
        {
            var fmt = DefIntFormat;
            if (!string.IsNullOrEmpty(format))
            {
                fmt = format;
            }
            // With the default format 1234567 gives "1,234,567", and zero gives an empty string.
            if (value != 0)
            {
                if (cul == null)
                {
                    return value.ToString(fmt, CultureInfo.InvariantCulture);
                }
                else
                {
                    return value.ToString(fmt, cul);
                }
            }
            return "";
        }


        public static string ToString(decimal? value, string format = "", CultureInfo? cul = null)
        {
            var fmt = DefDecimalFormat;
            if (!string.IsNullOrEmpty(format))
            {
                fmt = format;
            }
            // Null and zero both return the text "0.0" here, while the other overloads return an
            // empty string.
            if (value != null)
            {
                if (value != 0.0M)
                {
                    if (cul == null)
                    {
                        return value.Value.ToString(fmt, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        return value.Value.ToString(fmt, cul);
                    }
                }
            }
            return "0.0";
        }

        public static string ToString(int? value, string format = "", CultureInfo? cul = null)
        {
            var fmt = DefIntFormat;
            if (!string.IsNullOrEmpty(format))
            {
                fmt = format;
            }
            // Null and zero both give an empty string; other values format as in the non-nullable
            // int overload.
            if (value != null)
            {
                if (value != 0)
                {
                    if (cul == null)
                    {
                        return value.Value.ToString(fmt, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        return value.Value.ToString(fmt, cul);
                    }
                }
            }
            return "";
        }


    }
}

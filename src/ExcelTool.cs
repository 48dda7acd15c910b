/*
 * Helpers for ClosedXML worksheets: they turn numeric row and column positions into A1-style
 * references, write numbers, text and dates into cells with fixed formatting, and read a cell back
 * as a decimal. Each of the four numeric writers blanks a cell whose value is zero and
 * right-aligns it. The string variants strip commas, parse the text, and then follow the same path
 * as their decimal twins.
 */
using ClosedXML.Excel;
using QXLib;
using CYTEVIO;
using System;
using System.Text;

namespace CYTEVIO
{
    public class ExcelTool
    {
        private const string ABCText = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Maps a zero-based column index from 0 to 25 onto the letters A to Z; any larger index
        /// yields the null character.
        /// </summary>
        private static char ToChar(int nColumn)
        {
            char charNumber ='\0';
            if (nColumn <= 25)
            {
                charNumber = ABCText[nColumn];
            }
            return charNumber;
        }


        //Excel Number -> A1
        public static string ToExcelRef(int nRow, int nCol)
        {
            string sResult = "";
            // Takes a one-based row and column, and makes the column zero-based here. While the
            // column is above 25, its quotient by 26 picks a leading letter and that multiple of
            // 26 is subtracted. For ToExcelRef(5, 28), nCol becomes 27, n = 1 appends "A" and
            // leaves nCol at 1, and the next pass appends "B", giving "AB5".
            nCol --;
            int n = 0;
            do
            {
                if (nCol <= 25)
                {
                    sResult += ToChar(nCol);
                    break;
                }
                else
                {

                    // The division is between integers, so Math.Ceiling receives a whole number
                    // already; for nCol 27 it gives 1.
                    n = (int)Math.Ceiling((double)(nCol / 26));
                    if (n <= 0)
                    {
                        sResult += ToChar(n);
                        break;
                    }
                    else
                    {
                        sResult += ToChar(n-1);
                        nCol -= n * 26;
                    }
                }
            } while (n > 0);


            return sResult + nRow.ToString();
        }


        /// <summary>
        /// A zero is written as an empty string so the cell shows blank. Any other value is stored
        /// as a number, right-aligned, with built-in number format id 40.
        /// </summary>
        public static void SetCellNumber(IXLCell c, decimal value)
        {
            if (value == 0.0M) 
            {
                c.Value = "";
            }
            else
            {
                c.Value = value;
            }
            c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            c.Style.NumberFormat.NumberFormatId = 40;


        }

        public static void SetCellNumberStr(IXLCell c, string value)
        {
            decimal dataValue = 0.0M;
            try
            {
                // Commas are removed before parsing, so "1,234.50" becomes 1234.50, and null or
                // empty text counts as zero. A parse failure is rethrown with the offending text
                // in front of the message.
                dataValue = string.IsNullOrEmpty(value) ? 0.0M : decimal.Parse(value.Replace(",", ""));
            }
            catch(Exception ex)
            {
                throw new Exception(value + " --> " + ex.Message);
            }

            if (dataValue== 0.0M)
            {
                c.Value = "";
            }
            else
            {
                c.Value = dataValue;
            }
            c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            c.Style.NumberFormat.NumberFormatId = 40;
        }

        /// <summary>
        /// afterDecimal sets how many fixed decimals appear in a custom format that shows negatives
        /// in red parentheses. With 2, the format is "#,##0.00;[Red](#,##0.00)". A negative
        /// afterDecimal makes the string constructor throw.
        /// </summary>
        public static void SetCellNumberTBQty(IXLCell c, decimal value, int afterDecimal =1 )
        {
            if (value == 0.0M)
            {
                c.Value = "";
            }
            else
            {
                c.Value = value;
            }
            var afd = new string('0', afterDecimal);
            c.Style.NumberFormat.Format = $"#,##0.{afd};[Red](#,##0.{afd})";

            c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;


        }

        /// <summary>
        /// Parses like SetCellNumberStr, then formats like SetCellNumberTBQty.
        /// </summary>
        public static void SetCellNumberTBQtyStr(IXLCell c, string value, int afterDecimal = 1)
        {
            decimal dataValue = 0.0M;
            try
            {
                dataValue = string.IsNullOrEmpty(value) ? 0.0M : decimal.Parse(value.Replace(",", ""));
            }
            catch (Exception ex)
            {
                throw new Exception(value + " --> " + ex.Message);
            }
            if (dataValue == 0.0M)
            {
                c.Value = "";
            }
            else
            {
                c.Value = dataValue;
            }
            var afd = new string('0', afterDecimal);
            c.Style.NumberFormat.Format = $"#,##0.{afd};[Red](#,##0.{afd})";

            c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        }

        public static void SetCellText(IXLCell c, string value)
        {
            // Stores the value with an apostrophe added in front of it.
            c.Value = "'" + value;
        }

        public static void SetCellDate(IXLCell c, DateTime value, string format)
        {
            c.Value = value;
            // A null format falls back to day-month-year separated by dashes.
            c.Style.DateFormat.Format = format ?? "dd-MM-yyyy";
        }

        /// <summary>
        /// Returns 0 for a null cell or an empty string. Numeric cells pass through double before
        /// the cast to decimal. Other cells are read as text and given to Convert.ToDecimal, which
        /// throws for text that is not a number.
        /// </summary>
        public static decimal GetDecimal(IXLCell c)
        {
            if (c == null) { return 0.0M; }
            if (c.DataType == XLDataType.Number)
            {
                return (decimal)c.GetDouble();
            }
            else
            {
                var s = c.GetString();
                if (string.IsNullOrEmpty(s))
                {
                    return 0.0M;
                }
                return Convert.ToDecimal(s);
            }
            
        }
    }
}

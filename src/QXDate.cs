/*
 * Turns dates into display text, input and SQL text, and validation patterns. It picks the culture
 * from the user's CalendarType, falling back to "en" when there is no user or the value is empty.
 * FormatDateString parses text with an exact pattern and hands the result to FormatDate, so both
 * share the same empty-result rules. The public static fields hold defaults that callers can read
 * or reassign, and the Js methods return format tokens for client-side display.
 */
using System;
using System.Globalization;
namespace CYTEVIO
{
    public static class QXDate
    {
        #region 日期處理

        public static string DefCalendar = "en";

        /// <summary>
        /// Day 1–31 and month 1–12, with or without a leading zero, separated by slash or dot, then
        /// a four-digit year starting 19, 20, 24 or 25; there are no anchors, so it also matches
        /// inside longer text.
        /// </summary>
        public static string DefDatePattern = "([1-9]|0[1-9]|[12][0-9]|3[01])[\\/.]([1-9]|0[1-9]|1[012])[\\/.](19|20|24|25)[0-9]{2}";

        public static string DefPlaceholder = "dd/mm/yyyy";

        public static string FormatDateTime(DateTime? dateTime, QXUsersLogin? usersLogin = null)
        {
#pragma warning disable 8602

            // A null input or DateTime.MinValue yields an empty string rather than a formatted
            // default date.
            if ((!dateTime.HasValue) || (dateTime == null))
            {
                return "";
            }

            if (!dateTime.HasValue)
            {
                return "";
            }


            if (dateTime.Value == DateTime.MinValue)
            {
                return "";
            }

            string cal;

            // CalendarType is used as a culture name, and CultureInfo.CreateSpecificCulture throws
            // for a name it does not recognise.
            if (usersLogin == null)
            {
                cal = "en";
            }
            else
            {
                if (string.IsNullOrEmpty(usersLogin.CalendarType))
                {
                    cal = "en";
                }
                else
                {
                    cal = usersLogin.CalendarType;
                }
            }


            // The / in the pattern becomes the culture's date separator and the year follows that
            // culture's default calendar, so under "en" 30 March 2024 14:05:09 gives "30/03/2024
            // 14:05:09".
            string result = dateTime?.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.CreateSpecificCulture(cal));
            return result;
        }

        public static string FormatDate(DateTime? dateTime, QXUsersLogin? usersLogin = null)
        {
            if ((!dateTime.HasValue) || (dateTime == null))
            {
                return "";
            }

            if (!dateTime.HasValue)
            {
                return "";
            }


            if (dateTime.Value == DateTime.MinValue)
            {
                return "";
            }

            string cal;

            if (usersLogin == null)
            {
                cal = "en";
            }
            else
            {
                if (string.IsNullOrEmpty(usersLogin.CalendarType))
                {
                    cal = "en";
                }
                else
                {
                    cal = usersLogin.CalendarType;
                }
            }


            // Same culture choice and empty-result rules as FormatDateTime, with the time part
            // dropped.
            string result = dateTime?.ToString("dd/MM/yyyy", CultureInfo.CreateSpecificCulture(cal));
            return result;
        }

        public static string FormatDateString(string dateText, string format = "", QXUsersLogin? usersLogin = null)
        {
            if (string.IsNullOrEmpty(dateText))
            {
                return "";
            }
            // Without a format the text must look like "2024-03-30 14:05:09"; ParseExact throws
            // FormatException on any other shape, so a date-only string needs a format such as
            // "yyyy-MM-dd".
            string yyf = "yyyy-MM-dd HH:mm:ss";
           
            if (!string.IsNullOrEmpty(format))
            {
                yyf = format;
            }

            DateTime d1 = DateTime.ParseExact(dateText, yyf, CultureInfo.CreateSpecificCulture("en"));

            return FormatDate(d1, usersLogin);
        }

        public static string Pattern(QXUsersLogin? usersLogin = null)
        {
            string cal;

            if (usersLogin == null)
            {
                cal = "en";
            }
            else
            {
                if (string.IsNullOrEmpty(usersLogin.CalendarType))
                {
                    cal = "en";
                }
                else
                {
                    cal = usersLogin.CalendarType;
                }
            }


            // Only the exact name "en" gets the first pattern; any other culture, even "en-US",
            // gets the second, which accepts years beginning 24 or 25 instead of 19, 20 or 21.
            if (cal == "en")
            {
               return "([1-9]|0[1-9]|[12][0-9]|3[01])[\\/.]([1-9]|0[1-9]|1[012])[\\/.](19|20|21)[0-9]{2}";
            }
            else
            {
                return "([1-9]|0[1-9]|[12][0-9]|3[01])[\\/.]([1-9]|0[1-9]|1[012])[\\/.](24|25)[0-9]{2}";
            }


        }

        public static string FormatDateForInput(DateTime dateTime)
        {
            // Always yyyy-MM-dd, e.g. 2024-03-30, whatever the user's culture.
            return dateTime.ToString("yyyy-MM-dd",CultureInfo.CreateSpecificCulture("en"));
        }

        public static string FormatDateForSQL(DateTime dateTime,bool time=false)
        {
            if (time)
            {
                // The "en" culture keeps the year Gregorian, giving "2024-03-30 14:05:09" here or
                // "2024-03-30" without time.
                return dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CreateSpecificCulture("en"));
            }
            return dateTime.ToString("yyyy-MM-dd", CultureInfo.CreateSpecificCulture("en"));
        }

        /// <summary>
        /// 水平日期格式 例如:2024年3月30日	  day-masked
        /// </summary>
        /// <returns></returns>
        public static string JsFormatDate()
        {
            // The token is returned unchanged for client-side formatting; JsFormatDateTime appends
            // LT for the time.
            return @"ll";
        }

        /// <summary>
        /// 水平日期格式 例如:2024年3月30日	  day-masked
        /// </summary>
        /// <returns></returns>
        public static string JsFormatDateTime()
        {
            return @"ll LT";
        }
        #endregion
    }
}

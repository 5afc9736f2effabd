/*
 * Converts date strings between four layouts (year-month-day or day-month-year, each with or
 * without dots) and formats DateTime values into them, working by fixed character positions. Each
 * string converter returns its input unchanged when it is already in the target layout. It returns
 * "" for an unsupported source layout or for input that fails its length or dot-position check.
 */
using System;
using System.Globalization;

namespace web_core
{
    public class CustomDateTime
    {
        /// <summary>
        /// YMD and DMY are eight characters with no separators; the P variants put dots between the
        /// parts, with the dots checked at indexes 4 and 7 for YMDP and at 2 and 5 for DMYP.
        /// </summary>
        public enum DF
        {
            YMD,
            DMY,
            DMYP,
            YMDP
        }

        public static string ConvertToDMY(string date, DF df)
        {

            if (df == DF.DMY) return date;

            if (df == DF.YMD)
            {
                // Only the length is checked and the parts are sliced by position, so "12345678"
                // becomes "78561234" whatever the characters are.
                if (date.Length == 8)
                {
                    string yyyy = date.Substring(0, 4), mm = date.Substring(4, 2), dd = date.Substring(6, 2);
                    return $"{dd}{mm}{yyyy}";
                }
                return "";
            }

            if (df == DF.YMDP)
            {
                // The check fixes only the first and last dot; the three pieces from Split are
                // then reversed into day, month, year order with no separators.
                if (!(date.Length == 10 && date.IndexOf('.') == 4 && date.LastIndexOf('.') == 7))
                    return "";

                string[] parts = date.Split('.');
                return $"{parts[2]}{parts[1]}{parts[0]}";
            }
            return "";
        }

        public static string ConvertToDMYP(string date, DF df)
        {
            if (df == DF.DMYP) return date;

            if (df == DF.YMD)
            {
                if (date.Length == 8)
                {
                    string yyyy = date.Substring(0, 4), mm = date.Substring(4, 2), dd = date.Substring(6, 2);

                    return $"{dd}.{mm}.{yyyy}";

                }
                return "";
            }

            if (df == DF.YMDP)
            {
                if (!(date.Length == 10 && date.IndexOf('.') == 4 && date.LastIndexOf('.') == 7))
                    return "";

                string[] parts = date.Split('.');
                return $"{parts[2]}.{parts[1]}.{parts[0]}";
            }
            return "";
        }

        public static string ConvertToDMY(DateTime dt)
        {
            return dt.ToString("ddMMyyyy", CultureInfo.InvariantCulture);
        }

        public static string ConvertToDMYP(DateTime dt)
        {
            return dt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        public static string ConvertToYMD(DateTime dt)
        {
            // Month and day are zero-padded by hand while the year is printed with its plain
            // digits; month 3 and day 14 give "03" and "14".
            return $"{dt.Year}{((dt.Month > 9) ? dt.Month.ToString() : "0" + dt.Month)}{((dt.Day > 9) ? dt.Day.ToString() : "0" + dt.Day)}";
        }

        public static string ConvertToYMD(string date, DF df)
        {

            if (df == DF.YMD) return date;

            if (df == DF.DMY)
            {
                if (date.Length == 8)
                {
                    string dd = date.Substring(0, 2), mm = date.Substring(2, 2), yyyy = date.Substring(4, 4);
                    return $"{yyyy}{mm}{dd}";
                }
                return "";
            }


            if (df == DF.DMYP)
            {
                // A DMYP string that fails the fixed-position check falls back to
                // DateTimeOffset.TryParse with the current culture, so other layouts it can read
                // still convert; anything it cannot parse gives "".
                if (!(date.Length == 10 && date.IndexOf('.') == 2 && date.LastIndexOf('.') == 5))
                {
                    if (DateTimeOffset.TryParse(date, out var parseResult))
                    {
                        return parseResult.ToString("yyyyMMdd");
                    }
                    return "";
                }

                string dd = date.Substring(0, 2), mm = date.Substring(3, 2), yyyy = date.Substring(6, 4);
                return $"{yyyy}{mm}{dd}";
            }
            return "";
        }

    }
}

/*
 * Extension checks on lowercase type-name strings that classify a column as numeric, string or
 * date-time, using exact, case-sensitive matches.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace web_core.Models.List
{
    public static class FilterUtils
    {
    
        public static bool IsNumeric(this string columnType)
        {
            // Any name starting with system.int matches, so system.int16 through system.int64 all
            // count; null yields false.
            return columnType != null && (columnType == "system.decimal" || columnType.StartsWith("system.int") || columnType == "system.byte");
        }

        public static bool IsString(this string columnType)
        {
            return columnType == "system.string";
        }

        public static bool IsDateTime(this string columnType)
        {
            return columnType == "system.datetime";
        }
    }
}

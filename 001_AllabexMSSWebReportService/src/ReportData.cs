/*
 * Response shapes for the report service: report rows as name-to-value dictionaries with their
 * column descriptions, report name, type, kbp and period, plus an error message type.
 */
using System;
using System.Collections.Generic;

namespace Allabex.MSS.Web.ReportService
{
    public class ErrorResponse
    {
        public string ErrorMessage { get; set; }
    }
    
    public class ReportData
    {
        public Dictionary<string, Object>[] Data { get; set; }
        public Column[] Columns { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        
        public string Kbp { get; set; }

        public Period Period;

        /// <summary>
        /// Write-only: a non-empty value replaces Period with one whose date is the value prefixed
        /// with 16_, while null or empty leaves the current Period.
        /// </summary>
        public string ReportDate
        {
            set
            {
                if (!String.IsNullOrEmpty(value))
                    Period = new Period("16_" + value);
            }
        }

        public ReportData()
        {
            Period = new Period();
        }
    }

    public class Column
    {
        public String Hidden { get; set; }
        public String Width { get; set; }
        public String Caption { get; set; }
        public String Name { get; set; }
        public String Type { get; set; }
        public String Group { get; set; }

        public Column()
        {
            
        }

        /// <summary>
        /// Copies every field from the given column; a null source leaves all of them null.
        /// </summary>
        public Column(Column baseColumn)
        {
            if (baseColumn == null)
                return;

            Hidden = baseColumn.Hidden;
            Width = baseColumn.Width;
            Caption = baseColumn.Caption;
            Name = baseColumn.Name;
            Type = baseColumn.Type;
            Group = baseColumn.Group;
        }

        /// <summary>
        /// Only the type code "0" counts as numeric.
        /// </summary>
        public bool IsNumeric => Type == "0";
    }

    public class Period
    {
        public String periodType;
        public String date;

        public Period()
        {
            periodType = "empty";
        }
        /// <summary>
        /// periodType stays "empty" whatever date is given.
        /// </summary>
        public Period(string period) : this()
        {
            periodType = "empty";
            date = period;
        }
    }
}

// Stand-in for Allabex.DXCellConvert (the platform's cell conversion library built on DevExpress's
// spreadsheet engine, which cannot be had). Only the members RazorViewRenderer calls.
using DevExpress.Spreadsheet;

namespace Allabex.DXCellConvert
{
    public static partial class Helper
    {
        /// <summary>
        /// A new empty workbook.
        /// </summary>
        public static Workbook CreateWorkbook()
        {
            return new Workbook();
        }

        /// <summary>
        /// Applies the system cell styles to the book; without the spreadsheet engine there are no
        /// styles to apply.
        /// </summary>
        public static void SetSystemStyle(IWorkbook workbook)
        {
        }
    }

    public static class SqlParser
    {
        /// <summary>
        /// Whether the book is a feedback report (a form filled in and sent back). Telling that needs
        /// the spreadsheet engine to read the book's cells, so no book is one here.
        /// </summary>
        public static bool IsFeedBackReport(IWorkbook workbook)
        {
            return false;
        }
    }
}

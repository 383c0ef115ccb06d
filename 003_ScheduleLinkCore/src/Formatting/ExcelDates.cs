using System;

namespace ScheduleLink.Core.Formatting
{
    /// <summary>Dates as Excel stores them: days since the workbook's epoch, the time of day as the fraction.</summary>
    internal static class ExcelDates
    {
        public static double ToSerial(DateTime value, bool date1904)
        {
            if (date1904)
                return (value - new DateTime(1904, 1, 1)).TotalDays;
            var serial = (value - new DateTime(1899, 12, 30)).TotalDays;
            // Excel counts a 29 February 1900 that never was, so days before 1 March 1900 are one lower.
            return serial < 61 ? serial - 1 : serial;
        }
    }
}

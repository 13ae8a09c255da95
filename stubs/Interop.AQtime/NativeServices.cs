// Stand-in for the profiler's native formatting and summary services, part of its interop
// assembly, which can't be had here. See the README.
using System;
using System.Globalization;
using System.Text;

namespace Interop.AQtime
{
    /// <summary>
    /// Formats result values with .NET numeric format strings, and shows a routine's summary
    /// through the profiler's messenger.
    /// </summary>
    public static class NativeServices
    {
        /// <summary>
        /// Returns the format string for values of that column type, or for their percents.
        /// </summary>
        public static void GetDefaultColumnFormat(AQ_TABLE_COLUMN_TYPE columnType, string caption, bool percent, out string format)
        {
            if (percent || columnType == AQ_TABLE_COLUMN_TYPE.ctPercent)
            {
                format = "0.00";
            }
            else if (columnType == AQ_TABLE_COLUMN_TYPE.aqctInt)
            {
                format = "#,##0";
            }
            else if (columnType == AQ_TABLE_COLUMN_TYPE.aqctFloat)
            {
                format = "#,##0.000";
            }
            else
            {
                format = "";
            }
        }

        /// <summary>
        /// Formats the value with the format string; null or DBNull gives empty text.
        /// </summary>
        public static void FormatTableValue(int columnType, bool percent, string format, object value, out string text)
        {
            if (value == null || value is DBNull)
            {
                text = "";
            }
            else if (!percent && columnType == (int)AQ_TABLE_COLUMN_TYPE.aqctInt)
            {
                text = Convert.ToInt64(value).ToString(format, CultureInfo.CurrentCulture);
            }
            else if (percent || columnType == (int)AQ_TABLE_COLUMN_TYPE.aqctFloat || columnType == (int)AQ_TABLE_COLUMN_TYPE.ctPercent)
            {
                text = Convert.ToDouble(value).ToString(format, CultureInfo.CurrentCulture);
            }
            else
            {
                text = Convert.ToString(value, CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Returns false, with a message for the user, when the string can't format a number of
        /// that column type.
        /// </summary>
        public static bool CheckFormatString(string format, int columnType, bool percent, out string message)
        {
            try
            {
                string text;
                FormatTableValue(columnType, percent, format, 1234.5, out text);
                message = null;
                return true;
            }
            catch (FormatException)
            {
                message = string.Format("\"{0}\" is not a valid format string for this column.", format);
                return false;
            }
        }

        /// <summary>
        /// Shows the captions and values of the routine's row through the messenger.
        /// </summary>
        public static void ShowRoutineSummary(IaqBaseManager baseManager, IaqTableDataSchema schema, IaqSourceFileProvider provider, int row)
        {
            var columns = (IaqTableDataSchema_Fix)schema;
            var values = (IaqTableDataProvider_Fix)provider;
            var summary = new StringBuilder();
            for (int i = 0; i < columns.GetColumnCount(); i++)
            {
                var info = (AQ_TABLE_COLUMN_INFO)System.Runtime.InteropServices.Marshal.PtrToStructure(
                    columns.GetColumns(i), typeof(AQ_TABLE_COLUMN_INFO));
                string format;
                string text;
                GetDefaultColumnFormat(info.ColumnType, info.Caption, false, out format);
                FormatTableValue((int)info.ColumnType, false, format, values.GetValue(row, i), out text);
                summary.AppendLine(info.Caption + ": " + text);
            }
            var messenger = (IaqMessenger)baseManager.get_Managers(typeof(IaqMessenger).GUID);
            messenger.ShowInformation(summary.ToString(), 0, "0");
        }
    }
}

/*
 * Turns database or loose object values into string, decimal or int. Null and DBNull become ""
 * first, so the number converters get 0 for empty input and for any text they cannot parse.
 */
using System;
using System.Globalization;

namespace COSystemLib
{
    public static class PublicFuction
    {
        /// <summary>
        /// 空值（null、DBNull）转为空字符串
        /// </summary>
        public static string CNullToStr(object value)
        {
            // DBNull is checked as well as null, because a value read from a DataRow arrives as
            // DBNull.Value, not null.
            return value == null || value == DBNull.Value ? "" : value.ToString();
        }

        /// <summary>
        /// 转为 decimal，空值或无法转换时为 0
        /// </summary>
        public static decimal CNullToDec(object value)
        {
            decimal result;
            // Invariant culture with NumberStyles.Number takes "1,234.50" as 1234.50. Exponent
            // forms such as "1e3" are not accepted and give 0.
            return decimal.TryParse(CNullToStr(value), NumberStyles.Number, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        /// <summary>
        /// 转为 int，空值或无法转换时为 0
        /// </summary>
        public static int CNullToInt(object value)
        {
            int result;
            // NumberStyles.Integer rejects a decimal point, so "12.0" gives 0. Values outside the
            // int range also fail to parse and give 0.
            return int.TryParse(CNullToStr(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }
    }
}

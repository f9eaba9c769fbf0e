/*
 * Formats a date and time as "yyyy-MM-dd HH:mm:ss" text, used for log lines and message times.
 */
using System;

namespace COSystemLib.Base
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// yyyy-MM-dd HH:mm:ss
        /// </summary>
        public static string ToDateTimeString(this DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}

/*
 * Formats a date with the format pattern from the localized resources, so the output follows the
 * resource culture in use.
 */
using System;
using ZalreLia.Properties;

namespace ZalreLia.Extensions
{
    public static class DateTimeEx
    {
        /// <summary>
        /// DateTime型を 年月日フォーマット（日本）に変換
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static string ToStrJapaneseDate(this DateTime dateTime)
        {
            return dateTime.ToString(Resources.DateFormat);
        }
    }
}

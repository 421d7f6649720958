/*
 * Converts between DateTime values and seconds counted from a fixed 2001 UTC epoch, and adds small
 * string and dictionary extension helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorraRex
{
    public static class Utils
    {
        // The pastedrive peer counts its timestamps in seconds since 2001-01-01 00:00:00 UTC.
        private static readonly DateTime referenceDate = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime DateTimeFromReferenceTimestamp(double timestamp)
        {
            // Fractional and negative seconds work: 0 gives the epoch itself.
            return referenceDate.AddSeconds(timestamp);
        }

        public static double TimestampFromReferenceDate(DateTime date)
        {
            // An Unspecified Kind is treated as local time before subtracting.
            return (date.ToUniversalTime() - referenceDate).TotalSeconds;
        }

        public static string PrettyPrint(this Dictionary<string, object> dictionary)
        {
            return string.Join(Environment.NewLine, dictionary.Select(item => string.Format("{0}: {1}", item.Key, item.Value)));
        }

        public static string ToWindowsPath(this string path)
        {
            // Null input yields null instead of throwing.
            return path?.Replace('/', '\\');
        }

        public static string PathByTrimmingTrailingSlash(this string path)
        {
            // Strips one slash only: "a//" becomes "a/".
            return path.EndsWith("/") ? path.Substring(0, path.Length - 1) : path;
        }

        public static void Set<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            // The indexer overwrites an existing key, where Add would throw.
            dictionary[key] = value;
        }
    }
}

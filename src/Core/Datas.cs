/*
 * Converts between FILETIME longs and DateTime; zero, negative or unrepresentable values come back
 * as DateTime.MinValue.
 */
using System;

namespace TalneRel.Core
{
    public static class Datas
    {
        public static DateTime Converter(long filetime)
        {
            if (filetime <= 0) return DateTime.MinValue;
            try { return DateTime.FromFileTimeUtc(filetime).ToLocalTime(); }
            catch { return DateTime.MinValue; }
        }

        public static long ParaFiletime(DateTime data)
        {
            return data.ToUniversalTime().ToFileTimeUtc();
        }
    }
}

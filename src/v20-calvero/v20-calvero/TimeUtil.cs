/*
 * Turns an MT4 time, seconds since 1970, into UTC by subtracting the whole-hour offset stored by
 * Init; offset 2 turns 10:10 into 08:10.
 */
using System;

namespace v20_calvero {
    public static class TimeUtil {

        /// <summary>
        /// Shared by all callers, and 0 until Init is called.
        /// </summary>
        private static int gmtServerOffset;

        public static void Init(int gmtServerOffset) {
            TimeUtil.gmtServerOffset = gmtServerOffset;
        }

        public static DateTime mt4TimeToUtc(int mt4Time) {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(mt4Time).AddHours(-gmtServerOffset);
        }
    }
}

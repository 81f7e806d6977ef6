/*
 * Formats time spans and dates as short display strings, computes elapsed-versus-limit percentages
 * and maps Masa statuses to labels. Each nullable overload delegates to its non-nullable twin when
 * values are present, else returns "00:00" or 0.
 */
using System;

namespace CallaTec.Commons
{
    public static class Extensions
    {
        public static string ElapsedFormat(this TimeSpan timeSpan, bool RoundUp = true)
        {
            string elapsedString = "00:00";

            // True takes the ceiling of the minutes and false the floor, since n = -1 gives
            // -Ceiling(-x); 90 seconds gives "00:02" rounding up and "00:01" rounding down.
            timeSpan = RoundUp ? timeSpan.RoundMinutesTo(1) : timeSpan.RoundMinutesTo(-1);

            // Custom TimeSpan formats print no sign, so negative spans get a literal minus: -30
            // minutes gives "-00:30"; a day or more adds a day count, as in "1.02:05".
            if (timeSpan.Ticks >= 0)
                elapsedString = timeSpan.ToString(timeSpan.TotalDays >= 1 ? @"d\.hh\:mm" : @"hh\:mm");
            else
                elapsedString = timeSpan.ToString(timeSpan.TotalDays <= -1 ? @"\-d\.hh\:mm" : @"\-hh\:mm");

            return elapsedString;
        }

        public static string ElapsedFormat(this TimeSpan? timeSpan, bool RoundUp = true)
        {
            string elapsedString = "00:00";
            if(timeSpan.HasValue)
                elapsedString = ElapsedFormat(timeSpan.Value, RoundUp);
            return elapsedString;
        }

        /// <summary>
        /// Aracın Round eden TimSpanini 1dk, -1 dk gibi değere göre yuvarlar
        /// </summary>
        public static TimeSpan RoundMinutesTo(this TimeSpan timeSpan, int n)
        {
            // Rounds up to a multiple of n minutes, so 7 minutes with n = 5 gives 10; n must not
            // be zero.
            return TimeSpan.FromMinutes(n * Math.Ceiling(timeSpan.TotalMinutes / n));
        }

        public static int LimitPercent(this TimeSpan timeLimit, TimeSpan elapsedSpan)
        {
            double timeMinues = timeLimit.TotalMinutes;
            // Truncates toward zero and is not capped: a 60-minute limit with 45 elapsed gives 75,
            // with 90 elapsed gives 150.
            return (int)(100f / timeMinues * elapsedSpan.TotalMinutes);
        }
        public static int LimitPercent(this TimeSpan? timeLimit, TimeSpan elapsedSpan)
        {
            int percent = 0;
            if (timeLimit.HasValue)
                percent = LimitPercent(timeLimit.Value, elapsedSpan);
            return percent;
        }
        public static int LimitPercent(this TimeSpan timeLimit, TimeSpan? elapsedSpan)
        {
            int percent = 0;
            if(elapsedSpan.HasValue)
                percent = LimitPercent(timeLimit, elapsedSpan.Value);
            return percent;
        }
        public static int LimitPercent(this TimeSpan? timeLimit, TimeSpan? elapsedSpan)
        {
            int percent = 0;
            if (timeLimit.HasValue && elapsedSpan.HasValue)
                percent = LimitPercent(timeLimit.Value, elapsedSpan.Value);
            return percent;
        }

        public static string StartTimeFormat(this DateTime dtEvent)
        {
            // Year, month and day differ separately, so an event on 20 January seen on 5 February
            // has nMon = 1 and shows the full "g" date-time; the same day shows only "HH:mm".
            int nYear = DateTime.Now.Year - dtEvent.Year;
            int nMon = DateTime.Now.Month - dtEvent.Month;
            int nDay = DateTime.Now.Day - dtEvent.Day;

            if (nDay > 0 || nYear > 0 || nMon > 0)
                return dtEvent.ToString("g");
            else
                return dtEvent.ToString("HH:mm");
        }

        public static string StatusToString(this MasaStatus status)
        {
            // Values outside the listed cases keep this text, which differs from the NOTSETTED
            // label.
            string statusText = "UnKnownn";
            switch (status)
            {
                case MasaStatus.NOTSETTED:
                    statusText = "UnKnown";
                    break;
                case MasaStatus.KAPALI:
                    statusText = "KAPALI";
                    break;
                case MasaStatus.NORMAL:
                    statusText = "NORMAL";
                    break;
                case MasaStatus.MISAFIR:
                    statusText = "MİSAFİR";
                    break;
                case MasaStatus.TEKNIK:
                    statusText = "TEKNİK";
                    break;
                case MasaStatus.TICKET:
                    statusText = "TICKET";
                    break;
            }
            return statusText;
        }

    }
}

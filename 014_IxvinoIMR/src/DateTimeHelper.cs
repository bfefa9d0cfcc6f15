/*
 * Converts between DateTime and millisecond timestamps, and cuts a query range into consecutive
 * sub-ranges by year, month, day, hour or minute. TakeTimeInterval counts how many units the range
 * spans. It then hands that count and the step size from QueryArgument to the matching splitter,
 * which appends TimeInterval items to a shared list. Inner boundaries are truncated to the unit,
 * and each piece ends one second before the next begins. The outer ends keep the exact query times
 * only where the loop lands on them.
 */
using System;
using System.Collections.Generic;

namespace Ixvino.IMR
{
    public class DateTimeHelper
    {

        #region 时间戳转换

        /// <summary>
        /// DateTime时间转为时间戳
        /// </summary>
        /// <param name="dt"></param>
        /// <returns>long</returns>
        public static long ConvertTimeStamp(DateTime dt)
        {
            // ConvertTime treats the unspecified epoch as local and converts it to local, so
            // startTime stays 1970-01-01 00:00. The subtraction ignores Kind and measures dt's
            // clock value from that midnight, and the cast drops any fraction of a millisecond.
            DateTime startTime = TimeZoneInfo.ConvertTime(new System.DateTime(1970, 1, 1), TimeZoneInfo.Local);
            long t = (long)(dt - startTime).TotalMilliseconds;
            return t;
        }

        /// <summary>
        /// 时间戳转换为DateTime时间
        /// </summary>
        /// <param name="timeStamp">long</param>
        /// <returns></returns>
        public static DateTime ConvertDateTime(long timeStamp)
        {
            // Uses the same start as ConvertTimeStamp, so the two methods round-trip a value to
            // the millisecond.
            DateTime startTime = TimeZoneInfo.ConvertTime(new System.DateTime(1970, 1, 1), TimeZoneInfo.Local);
            DateTime dt = startTime.AddMilliseconds(timeStamp);
            return dt;
        }
        #endregion

        #region 时间分割
        /// <summary>
        /// 截取时间范围段
        /// </summary>
        /// <param name="queryArgument">查询参数：日期类型（年，月，天，小时，分）、查询开始时间、查询结束时间、日期间隔</param>
        /// <returns></returns>
        public static List<TimeInterval> TakeTimeInterval(QueryArgument queryArgument)
        {
            List<TimeInterval> timeIntervals = new List<TimeInterval>();

            int intervalNum = 0;

            TimeSpan ts = queryArgument.EndTime.Subtract(queryArgument.StartTime);

            // Only year, month, day, hour and minute are handled; any other Type leaves the list
            // empty.
            switch (queryArgument.Type)
            {
                case TimeType.year:
                    {
                        // Year and month counts compare calendar fields only, e.g. 2019-12-31 to
                        // 2020-01-01 counts one year and one month although a single day passes.
                        intervalNum = (queryArgument.EndTime.Year - queryArgument.StartTime.Year);
                        TakeTimeIntervarToYear(queryArgument.StartTime, queryArgument.EndTime, timeIntervals, intervalNum, queryArgument.IntervalValue);
                        break;
                    }
                case TimeType.month:
                    intervalNum = ((queryArgument.EndTime.Year - queryArgument.StartTime.Year)*12+(queryArgument.EndTime.Month-queryArgument.StartTime.Month));
                    TakeTimeIntervarToMonth(queryArgument.StartTime, queryArgument.EndTime, timeIntervals, intervalNum, queryArgument.IntervalValue);
                    break;
                case TimeType.day:
                    // Day, hour and minute counts round the span up, e.g. 2 h 45 min gives 3
                    // hours; a zero span gives 0, which the splitters raise to 1.
                    intervalNum = (int)Math.Ceiling(ts.TotalDays);
                    TakeTimeIntervarToDay(queryArgument.StartTime, queryArgument.EndTime, timeIntervals, intervalNum, queryArgument.IntervalValue);
                    break;
                case TimeType.hour:
                    intervalNum = (int)Math.Ceiling(ts.TotalHours);
                    TakeTimeIntervarToHour(queryArgument.StartTime, queryArgument.EndTime, timeIntervals, intervalNum, queryArgument.IntervalValue);
                    break;
                case TimeType.minute:
                    intervalNum = (int)Math.Ceiling(ts.TotalMinutes);
                    TakeTimeIntervarToMinute(queryArgument.StartTime, queryArgument.EndTime, timeIntervals, intervalNum, queryArgument.IntervalValue);
                    break;
                default:
                    break;
            }
            return timeIntervals;
        }

        //分
        private static void TakeTimeIntervarToMinute(DateTimeOffset startTime, DateTimeOffset endTime, List<TimeInterval> timeIntervals, int intervalNum, int intervalValue = 1)
        {
            // A zero count becomes 1, so an empty span still yields one interval when the step is
            // 1; if the step exceeds the count, the loop never runs and nothing is added.
            intervalNum = intervalNum == 0 ? 1 : intervalNum;
            // start is the end of the current piece in units from startTime and advances by
            // intervalValue. For example, a count of 10 with a step of 3 visits 3, 6 and 9, and
            // the exact endTime is used only when start equals the count.
            for (int start = intervalValue; start <= intervalNum; start = intervalValue + start)
            {
                // Formatting with zero seconds and parsing back truncates to the whole minute; the
                // parse uses the current culture, and the DateTime becomes a DateTimeOffset with
                // the local offset when stored.
                var startDate = Convert.ToDateTime(startTime.AddMinutes(start - intervalValue).ToString("yyyy-MM-dd HH:mm:00"));
                var endDate = Convert.ToDateTime(startTime.AddMinutes(start).ToString("yyyy-MM-dd HH:mm:00")).AddSeconds(-1);
                // The last-piece test comes first, so with a count of 1 the single piece runs from
                // the truncated start to endTime.
                if (start == intervalNum)
                {
                    timeIntervals.Add(new TimeInterval(startDate, endTime));
                }
                else if (start == 1)
                {
                    timeIntervals.Add(new TimeInterval(startTime, endDate));
                }
                else
                {
                    timeIntervals.Add(new TimeInterval(startDate, endDate));
                }
            }
        }

        //时
        private static void TakeTimeIntervarToHour(DateTimeOffset startTime, DateTimeOffset endTime, List<TimeInterval> timeIntervals, int intervalNum, int intervalValue = 1)
        {
            // Same scheme as the minute splitter, with hours. For 10:20 to 13:05 in steps of 1,
            // the count is 3 and the pieces are 10:20–10:59:59, 11:00–11:59:59, then 12:00–13:05.
            intervalNum = intervalNum == 0 ? 1 : intervalNum;
            for (int start = intervalValue; start <= intervalNum; start = intervalValue + start)
            {
                var startDate = Convert.ToDateTime(startTime.AddHours(start - intervalValue).ToString("yyyy-MM-dd HH:00:00"));
                var endDate = Convert.ToDateTime(startTime.AddHours(start).ToString("yyyy-MM-dd HH:00:00")).AddSeconds(-1);
                if (start == intervalNum)
                {
                    timeIntervals.Add(new TimeInterval(startDate, endTime));
                }
                else if (start == 1)
                {
                    timeIntervals.Add(new TimeInterval(startTime, endDate));
                }
                else
                {
                    timeIntervals.Add(new TimeInterval(startDate, endDate));
                }
            }
        }

        //天
        private static void TakeTimeIntervarToDay(DateTimeOffset startTime, DateTimeOffset endTime, List<TimeInterval> timeIntervals, int intervalNum, int intervalValue = 1)
        {
            intervalNum = intervalNum == 0 ? 1 : intervalNum;
            for (int start = intervalValue; start <= intervalNum; start = intervalValue + start)
            {
                // Day, month and year boundaries add the unit first and then take the date part of
                // the offset's own clock time, dropping time of day.
                var startDate = startTime.AddDays(start - intervalValue).Date;
                var endDate = startTime.AddDays(start).Date.AddSeconds(-1);
                if (start == intervalNum)
                {
                    timeIntervals.Add(new TimeInterval(startDate, endTime));
                }
                else if (start == 1)
                {
                    timeIntervals.Add(new TimeInterval(startTime, endDate));
                }
                else
                {
                    timeIntervals.Add(new TimeInterval(startDate, endDate));
                }
            }
        }

        //月
        private static void TakeTimeIntervarToMonth(DateTimeOffset startTime, DateTimeOffset endTime, List<TimeInterval> timeIntervals, int intervalNum, int intervalValue = 1)
        {
            intervalNum = intervalNum == 0 ? 1 : intervalNum;
            for (int start = intervalValue; start <= intervalNum; start = intervalValue + start)
            {
                // Boundaries fall on startTime's day of month rather than the 1st, because each is
                // added to startTime directly. Short months clamp, e.g. from Jan 31 the boundaries
                // land on Feb 28 or 29, then Mar 31.
                var startDate = startTime.AddMonths(start - intervalValue).Date;
                var endDate = startTime.AddMonths(start).Date.AddSeconds(-1);
                if (start == intervalNum)
                {
                    timeIntervals.Add(new TimeInterval(startDate, endTime));
                }
                else if (start == 1)
                {
                    timeIntervals.Add(new TimeInterval(startTime, endDate));
                }
                else
                {
                    timeIntervals.Add(new TimeInterval(startDate, endDate));
                }
            }
        }

        //年
        private static void TakeTimeIntervarToYear(DateTimeOffset startTime, DateTimeOffset endTime, List<TimeInterval> timeIntervals, int intervalNum, int intervalValue = 1)
        {
            intervalNum = intervalNum == 0 ? 1 : intervalNum;
            for (int start = intervalValue; start <= intervalNum; start = intervalValue + start)
            {
                // As with months, year boundaries are anniversaries of startTime's date, and Feb
                // 29 clamps to Feb 28 in other years.
                var startDate = startTime.AddYears(start - intervalValue).Date;
                var endDate = startTime.AddYears(start).Date.AddSeconds(-1);
                if (start == intervalNum)
                {
                    timeIntervals.Add(new TimeInterval(startDate, endTime));
                }
                else if (start == 1)
                {
                    timeIntervals.Add(new TimeInterval(startTime, endDate));
                }
                else
                {
                    timeIntervals.Add(new TimeInterval(startDate, endDate));
                }

            }
        }
        #endregion
    }

    public class QueryArgument
    {
        public QueryArgument(TimeType type, int? intValue, DateTimeOffset startTime, DateTimeOffset endTime)
        {
            // A null step falls back to 1, the value that gives single-unit pieces.
            if (intValue == null)
            {
                intValue = 1;
            }

            Type = type;
            IntervalValue = (int)intValue;
            StartTime = startTime;
            EndTime = endTime;
        }

        public TimeType Type { get; set; }
        public int IntervalValue { get; set; } = 1;
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
    //时间分段
    public class TimeInterval
    {
        public TimeInterval(DateTimeOffset startTime, DateTimeOffset endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
            // Timestamps are computed once here; setting StartTime or EndTime later leaves them
            // unchanged.
            StartTimeStamp = startTime.ToUnixTimeMilliseconds();
            EndTimeStamp = endTime.ToUnixTimeMilliseconds();
        }
        public long StartTimeStamp { get; set; }
        public long EndTimeStamp { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}

/*
 * Converts between DateTime and millisecond timestamps, and cuts a query range into consecutive
 * sub-ranges by year, month, day, hour or minute. TakeTimeInterval counts how many units the range
 * spans. It then hands that count and the step size from QueryArgument to the matching splitter,
 * which appends TimeInterval items to a shared list. Inner boundaries are truncated to the unit,
 * keeping the query's offset, and each piece ends one second before the next begins. The first piece
 * starts at the exact start time and the last one ends at the exact end time.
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
            // An unspecified time counts as local; any fraction of a millisecond is dropped.
            return new DateTimeOffset(dt).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// 时间戳转换为DateTime时间
        /// </summary>
        /// <param name="timeStamp">long</param>
        /// <returns></returns>
        public static DateTime ConvertDateTime(long timeStamp)
        {
            // The local time of the Unix timestamp, so the two methods round-trip a value to the
            // millisecond.
            return DateTimeOffset.FromUnixTimeMilliseconds(timeStamp).LocalDateTime;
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
                        // Year and month counts are the calendar units the range touches, e.g.
                        // 2019-12-31 to 2020-01-01 counts two years and two months.
                        intervalNum = (queryArgument.EndTime.Year - queryArgument.StartTime.Year) + 1;
                        TakeTimeIntervarToYear(queryArgument.StartTime, queryArgument.EndTime, timeIntervals, intervalNum, queryArgument.IntervalValue);
                        break;
                    }
                case TimeType.month:
                    intervalNum = ((queryArgument.EndTime.Year - queryArgument.StartTime.Year)*12+(queryArgument.EndTime.Month-queryArgument.StartTime.Month)) + 1;
                    TakeTimeIntervarToMonth(queryArgument.StartTime, queryArgument.EndTime, timeIntervals, intervalNum, queryArgument.IntervalValue);
                    break;
                case TimeType.day:
                    // Day, hour and minute counts round the span from the start of its unit up, e.g.
                    // 10:20 to 13:05 gives 4 hours; a zero span gives 0, which the splitters raise to 1.
                    intervalNum = (int)Math.Ceiling(ts.Add(queryArgument.StartTime.TimeOfDay).TotalDays);
                    TakeTimeIntervarToDay(queryArgument.StartTime, queryArgument.EndTime, timeIntervals, intervalNum, queryArgument.IntervalValue);
                    break;
                case TimeType.hour:
                    intervalNum = (int)Math.Ceiling(ts.Add(TimeSpan.FromTicks(queryArgument.StartTime.Ticks % TimeSpan.TicksPerHour)).TotalHours);
                    TakeTimeIntervarToHour(queryArgument.StartTime, queryArgument.EndTime, timeIntervals, intervalNum, queryArgument.IntervalValue);
                    break;
                case TimeType.minute:
                    intervalNum = (int)Math.Ceiling(ts.Add(TimeSpan.FromTicks(queryArgument.StartTime.Ticks % TimeSpan.TicksPerMinute)).TotalMinutes);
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
            // A zero count becomes 1, so an empty span still yields one interval.
            intervalNum = intervalNum == 0 ? 1 : intervalNum;
            // start is the end of the current piece in units from startTime and advances by
            // intervalValue. For example, a count of 10 with a step of 3 visits 3, 6, 9 and 12, and
            // the piece that reaches the count ends at the exact endTime.
            for (int start = intervalValue; start - intervalValue < intervalNum; start = intervalValue + start)
            {
                // Formatting with zero seconds and parsing back truncates to the whole minute; the
                // parse uses the current culture, and startTime's offset is kept.
                var startDate = new DateTimeOffset(Convert.ToDateTime(startTime.AddMinutes(start - intervalValue).ToString("yyyy-MM-dd HH:mm:00")), startTime.Offset);
                var endDate = new DateTimeOffset(Convert.ToDateTime(startTime.AddMinutes(start).ToString("yyyy-MM-dd HH:mm:00")), startTime.Offset).AddSeconds(-1);
                // The last-piece test comes first, so with a count of 1 the single piece runs from
                // the truncated start to endTime.
                if (start >= intervalNum)
                {
                    timeIntervals.Add(new TimeInterval(startDate, endTime));
                }
                else if (start == intervalValue)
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
            // the count is 4 and the pieces are 10:20–10:59:59, 11:00–11:59:59, 12:00–12:59:59,
            // then 13:00–13:05.
            intervalNum = intervalNum == 0 ? 1 : intervalNum;
            for (int start = intervalValue; start - intervalValue < intervalNum; start = intervalValue + start)
            {
                var startDate = new DateTimeOffset(Convert.ToDateTime(startTime.AddHours(start - intervalValue).ToString("yyyy-MM-dd HH:00:00")), startTime.Offset);
                var endDate = new DateTimeOffset(Convert.ToDateTime(startTime.AddHours(start).ToString("yyyy-MM-dd HH:00:00")), startTime.Offset).AddSeconds(-1);
                if (start >= intervalNum)
                {
                    timeIntervals.Add(new TimeInterval(startDate, endTime));
                }
                else if (start == intervalValue)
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
            for (int start = intervalValue; start - intervalValue < intervalNum; start = intervalValue + start)
            {
                // Day boundaries add the unit first and then take the date part of the offset's own
                // clock time, dropping time of day and keeping the offset.
                var startDate = new DateTimeOffset(startTime.AddDays(start - intervalValue).Date, startTime.Offset);
                var endDate = new DateTimeOffset(startTime.AddDays(start).Date, startTime.Offset).AddSeconds(-1);
                if (start >= intervalNum)
                {
                    timeIntervals.Add(new TimeInterval(startDate, endTime));
                }
                else if (start == intervalValue)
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
            for (int start = intervalValue; start - intervalValue < intervalNum; start = intervalValue + start)
            {
                // Boundaries fall on the 1st of each month, counted from startTime's month.
                var startDate = new DateTimeOffset(startTime.Year, startTime.Month, 1, 0, 0, 0, startTime.Offset).AddMonths(start - intervalValue);
                var endDate = new DateTimeOffset(startTime.Year, startTime.Month, 1, 0, 0, 0, startTime.Offset).AddMonths(start).AddSeconds(-1);
                if (start >= intervalNum)
                {
                    timeIntervals.Add(new TimeInterval(startDate, endTime));
                }
                else if (start == intervalValue)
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
            for (int start = intervalValue; start - intervalValue < intervalNum; start = intervalValue + start)
            {
                // As with months, year boundaries fall on January 1st, counted from startTime's year.
                var startDate = new DateTimeOffset(startTime.Year, 1, 1, 0, 0, 0, startTime.Offset).AddYears(start - intervalValue);
                var endDate = new DateTimeOffset(startTime.Year, 1, 1, 0, 0, 0, startTime.Offset).AddYears(start).AddSeconds(-1);
                if (start >= intervalNum)
                {
                    timeIntervals.Add(new TimeInterval(startDate, endTime));
                }
                else if (start == intervalValue)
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

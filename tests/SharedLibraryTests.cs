/*
 * Checks helpers shared across the program: formula evaluation with named parameters, splitting a
 * query's time span into calendar pieces, the static cache, JSON file writing, logging of text
 * with braces, protobuf and binary round trips of models and live values, and device state events.
 * The cache, ModelBase and the log helpers are reached through static members, so their state
 * outlives a single test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixvino.IMR;
using Ixvino.IMR.Helper;
using Ixvino.IMR.Model;
using Ixvino.IMR.Protocol;
using Xunit;

namespace Ixvino.IMR.Tests
{
    public class SharedLibraryTests
    {
        [Fact]
        public void FormulaOfAVariableIsEvaluatedWithItsValue()
        {
            // The parameter name is upper case and the formula lower case, so the lookup ignores
            // case: 12.5*2+1 gives 26.
            var pms = new List<CalParameter> { new CalParameter("TANK_LEVEL", "12.5") };
            Assert.Equal(26.0, CalculateHelper.Calculate("tank_level*2+1", pms));
            // #2 rounds the result to two places: 10/3 = 3.333… becomes 3.33.
            Assert.Equal(3.33, CalculateHelper.Calculate("10/3#2", new List<CalParameter>()));
            // a minus after an operator negates its operand; a rounding in parentheses; a name that is part of sin
            Assert.Equal(-6.0, CalculateHelper.Calculate("2*-3", new List<CalParameter>()));
            // The rounding applies inside the parentheses before the product: 1.234 becomes 1.23,
            // doubled 2.46.
            Assert.Equal(2.46, CalculateHelper.Calculate("(1.234#2)*2", new List<CalParameter>()));
            // With N = 30, a result of 1.0 (compared to nine places) means sin takes degrees: sin
            // 30° = 0.5, times 2.
            Assert.Equal(1.0, CalculateHelper.Calculate("sin(n)*2", new List<CalParameter> { new CalParameter("N", "30") }), 9);
        }

        [Fact]
        public void TimeIntervalsCoverTheQueryFromItsStartToItsEndInCalendarUnits()
        {
            // Renders each piece as its start with date and offset, then its end time, so one
            // string shows where the pieces split and that the +08:00 offset is kept.
            string Pieces(TimeType type, int step, DateTimeOffset start, DateTimeOffset end) => string.Join(" ",
                DateTimeHelper.TakeTimeInterval(new QueryArgument(type, step, start, end)).Select(p => $"{p.StartTime:MM-dd HH:mm:ss zzz}/{p.EndTime:HH:mm:ss}"));
            // Thirty seconds before midnight on the last day of a month, so one start exercises
            // both day and month boundaries.
            var start = new DateTimeOffset(2026, 1, 31, 23, 59, 30, TimeSpan.FromHours(8));
            // under an hour across midnight: the last seconds of yesterday, then today
            Assert.Equal("01-31 23:59:30 +08:00/23:59:59 02-01 00:00:00 +08:00/00:50:00", Pieces(TimeType.hour, 1, start, start.AddMinutes(50).AddSeconds(30)));
            // Even a month-unit query of one minute splits at 1 February; a piece ends one second
            // before the next begins, while the last ends exactly at the query end.
            Assert.Equal("01-31 23:59:30 +08:00/23:59:59 02-01 00:00:00 +08:00/00:00:30", Pieces(TimeType.month, 1, start, start.AddMinutes(1)));
            // ten hours in steps of three
            Assert.Equal("02-01 00:20:00 +08:00/02:59:59 02-01 03:00:00 +08:00/05:59:59 02-01 06:00:00 +08:00/08:59:59 02-01 09:00:00 +08:00/10:00:00",
                Pieces(TimeType.hour, 3, start.AddMinutes(20).AddSeconds(30), start.AddHours(10).AddSeconds(30)));
        }

        [Fact]
        public void CacheKeepsAValueWithoutTimeoutAndAFailedJsonWriteKeepsTheFile()
        {
            // Set without a timeout, the value must still be there when read back; the cache is
            // static, so the key names this class.
            IMRCache.SetValue("SharedLibraryTests", 1);
            Assert.Equal(1, IMRCache.GetValue("SharedLibraryTests"));
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "{\"a\":1}");
            // A dictionary that contains itself cannot be serialized, which makes the write fail.
            var loop = new Dictionary<string, object>();
            loop["self"] = loop;
            Assert.False(JsonHelper.WriteJsonToModel(path, loop));
            // The failed write returns false and leaves the earlier content whole, so the file is
            // not emptied before serializing succeeds.
            Assert.Equal("{\"a\":1}", File.ReadAllText(path));
            File.Delete(path);
        }

        [Fact]
        public void LogTextWithBracesIsLoggedAsItIs()
        {
            // Nothing is asserted: the test passes if none of these calls throws, as text with
            // braces would if it were read as a format string.
            LogHelper.Info("{\"json\":1}");
            LogHelper.Error("bad {0}", "value");
            LogHelper.Error(new Exception("x {y}"), "failed {z}");
        }

        /// <summary>
        /// Serializes with protobuf-net into memory and reads it back; the position reset is needed
        /// because writing leaves the stream at its end, where a read would find nothing.
        /// </summary>
        static T RoundTrip<T>(T value)
        {
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, value);
            ms.Position = 0;
            return ProtoBuf.Serializer.Deserialize<T>(ms);
        }

        [Fact]
        public void ModelsAndLiveValuesReadBackAsWritten()
        {
            // ModelBase's state is static, so Init runs only if no earlier test has done it.
            if (!ModelBase.IsFinished) ModelBase.Init();
            var dm = new DeployModel { KR_DEPARTMENT = new List<KR_DEPARTMENT> { new KR_DEPARTMENT { SDEPARTMENTNAME = "d1" } } };
            Assert.Equal("d1", RoundTrip(dm).KR_DEPARTMENT.Single().SDEPARTMENTNAME);
            var when = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero);
            Assert.Equal(when, RoundTrip(when));

            var list = new PDataWebSocketList { SessionID = Guid.NewGuid() };
            list.pDataWebSockets.Add(new PDataWebSocket { FullName = "V1", Value = "3" });
            // ToBinary and FromBinary must keep the session id and the nested list; the inner item
            // then goes through its own ToBinary and FromBinary.
            var back = PDataWebSocketList.FromBinary(list.ToBinary());
            Assert.Equal(list.SessionID, back.SessionID);
            Assert.Equal("V1", PDataWebSocket.FromBinary(back.pDataWebSockets.Single().ToBinary()).FullName);
        }

        /// <summary>
        /// Device is used through an empty subclass so the test can create one.
        /// </summary>
        class TestDevice : Device { }

        [Fact]
        public void DeviceStateChangeIsRaisedOnlyWhenTheStateChanges()
        {
            var device = new TestDevice { PK_Device = Guid.NewGuid() };
            int changed = 0, alived = 0;
            device.StateChanged += d => changed++;
            device.Alived += d => alived++;
            device.ChangeState(true, DeviceStateCode.正常);
            // Repeating the same state raises Alived but not StateChanged: three calls give 2
            // changes and 3 alive signals.
            device.ChangeState(true, DeviceStateCode.正常);
            device.ChangeState(false, DeviceStateCode.通讯异常);
            Assert.Equal(2, changed);
            Assert.Equal(3, alived);
            // A PDeviceMessage built from the device carries the code of its last state change.
            Assert.Equal(DeviceStateCode.通讯异常, new PDeviceMessage(device).StateCode);
        }
    }
}

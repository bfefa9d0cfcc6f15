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
            var pms = new List<CalParameter> { new CalParameter("TANK_LEVEL", "12.5") };
            Assert.Equal(26.0, CalculateHelper.Calculate("tank_level*2+1", pms));
            Assert.Equal(3.33, CalculateHelper.Calculate("10/3#2", new List<CalParameter>()));
        }

        [Fact]
        public void LogTextWithBracesIsLoggedAsItIs()
        {
            LogHelper.Info("{\"json\":1}");
            LogHelper.Error("bad {0}", "value");
            LogHelper.Error(new Exception("x {y}"), "failed {z}");
        }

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
            if (!ModelBase.IsFinished) ModelBase.Init();
            var dm = new DeployModel { KR_DEPARTMENT = new List<KR_DEPARTMENT> { new KR_DEPARTMENT { SDEPARTMENTNAME = "d1" } } };
            Assert.Equal("d1", RoundTrip(dm).KR_DEPARTMENT.Single().SDEPARTMENTNAME);
            var when = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero);
            Assert.Equal(when, RoundTrip(when));

            var list = new PDataWebSocketList { SessionID = Guid.NewGuid() };
            list.pDataWebSockets.Add(new PDataWebSocket { FullName = "V1", Value = "3" });
            var back = PDataWebSocketList.FromBinary(list.ToBinary());
            Assert.Equal(list.SessionID, back.SessionID);
            Assert.Equal("V1", PDataWebSocket.FromBinary(back.pDataWebSockets.Single().ToBinary()).FullName);
        }

        class TestDevice : Device { }

        [Fact]
        public void DeviceStateChangeIsRaisedOnlyWhenTheStateChanges()
        {
            var device = new TestDevice { PK_Device = Guid.NewGuid() };
            int changed = 0, alived = 0;
            device.StateChanged += d => changed++;
            device.Alived += d => alived++;
            device.ChangeState(true, DeviceStateCode.正常);
            device.ChangeState(true, DeviceStateCode.正常);
            device.ChangeState(false, DeviceStateCode.通讯异常);
            Assert.Equal(2, changed);
            Assert.Equal(3, alived);
            Assert.Equal(DeviceStateCode.通讯异常, new PDeviceMessage(device).StateCode);
        }
    }
}

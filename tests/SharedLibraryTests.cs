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
        public void LoginUserSurvivesTheSessionBufferRoundTrip()
        {
            if (!ModelBase.IsFinished) ModelBase.Init();
            var user = new LoginUser
            {
                PK = Guid.NewGuid(),
                User = new KR_USER { SLOGINNAME = "admin", STYPE = KR_USER_STYPE.公司管理员 },
                Company = new KR_COMPANY { SCOMPANYNAME = "c1" },
            };
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, user);
            ms.Position = 0;
            var back = ProtoBuf.Serializer.Deserialize<LoginUser>(ms);
            Assert.Equal(user.PK, back.PK);
            Assert.Equal("admin", back.User.SLOGINNAME);
            Assert.Equal(KR_USER_STYPE.公司管理员, back.User.STYPE);
            Assert.Equal(user.Company.PK, back.Company.PK);
        }

        [Fact]
        public void LogTextWithBracesIsLoggedAsItIs()
        {
            LogHelper.Info("{\"json\":1}");
            LogHelper.Error("bad {0}", "value");
            LogHelper.Error(new Exception("x {y}"), "failed {z}");
        }

        [Fact]
        public void LiveValueListReadsBackAsItsOwnType()
        {
            var list = new PDataWebSocketList { SessionID = Guid.NewGuid() };
            list.pDataWebSockets.Add(new PDataWebSocket { FullName = "V1", Value = "3", Type = ValueTypeEnum.INT });
            var back = PDataWebSocketList.FromBinary(list.ToBinary());
            Assert.Equal(list.SessionID, back.SessionID);
            Assert.Equal("V1", back.pDataWebSockets.Single().FullName);

            var data = new PData { PK = Guid.NewGuid(), FullName = "V2", Value = 1.5, Quality = ReturnQualityEnum.GOOD, Timestamp = DateTime.Now };
            var msg = PDataMessage.FromBinary(new PDataMessage(data).ToBinary());
            Assert.Equal("1.5", msg.Value);
            Assert.Equal(data.PK, msg.PK);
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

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

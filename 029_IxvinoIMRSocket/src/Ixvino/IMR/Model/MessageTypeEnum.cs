using ProtoBuf;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public enum MessageTypeEnum
    {
        HEART = 0,
        STATUS = 1,
        DEPLOY = 2,
        SIMDATA = 3,
        SIMDATAINPIPE = 4,
        STATUSCLOSE = 5,
        SIMDATACLOSE = 6,
        SQL = 7,
        BUILD = 8,
        BUILDALL = 9,
        WRITE = 10,
        BATCHWRITE = 11,
        ARCHIVEDATA = 12,
        ALARMDATA = 13,
        SIMDEVICE = 14,
        RESTART = 15,
        SYSTEMSTATUS = 16,
        SYSTEMSTATUSCLOSE = 17,
        getStatus = STATUS, Deploy = DEPLOY, CloseStatus = STATUSCLOSE, SimulatorData = SIMDATA
    }
}

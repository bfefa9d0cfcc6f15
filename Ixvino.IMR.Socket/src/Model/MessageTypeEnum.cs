/*
 * Message type codes marked for protobuf serialization. Several names are aliases that share a
 * value: Register equals HEART (0), UpperHeartbeat and getStatus equal STATUS (1), and ReStart and
 * Restart equal RESTART (15). Turning a shared value back into a name gives only one of its names.
 * New codes go on from 18 after SYSTEMSTATUSCLOSE (17).
 */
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
        Register = HEART,
        UpperHeartbeat = STATUS,
        getStatus = STATUS,
        Deploy = DEPLOY,
        SimulatorData = SIMDATA,
        CloseStatus = STATUSCLOSE,
        ReStart = RESTART,
        Restart = RESTART,
        Alarm = 18,
        End = 19,
        QRScanner = 20,
        PLC = 21,
        PLCWriteMask = 22,
        PLCTagClick = 23,
        IOButton = 24,
        IOLight = 25,
        LightWatcher = 26,
        MonitoringButton = 27,
        MonitoringStorage = 28,
        MonitoringT = 29,
        MonitoringTH = 30,
        MonitoringIR = 31,
        MonitoringMachine = 32
    }
}

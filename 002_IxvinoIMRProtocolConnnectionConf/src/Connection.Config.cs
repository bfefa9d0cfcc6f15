using System;

namespace Ixvino.IMR.Protocol.Connnection.Config
{
    public class ConncctionDetectionDevice: Ixvino.IMR.Protocol.Device
    {
        public ConncctionDetectionDevice() :base()
        {
              
        }
    }

    public class ConnectionDetectionEthernetChannel : Ixvino.IMR.Protocol.EthernetChannel
    {
        public String SREMOTEIP { get; set; }
        public String SREMOTEPORT { get; set; }

        public ConnectionDetectionEthernetChannel() : base()
        { 
        }
    }
}

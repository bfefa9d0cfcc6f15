/*
 * Declares a device type and an Ethernet channel type that only add parameterless constructors to
 * their protocol base classes.
 */
using System;

namespace Ixvino.IMR.Protocol.Connnection.Config
{
    public class ConncctionDetectionDevice: Ixvino.IMR.Protocol.Device
    {
        /// <summary>
        /// Only chains to the base constructor.
        /// </summary>
        public ConncctionDetectionDevice() :base()
        {
              
        }
    }

    public class ConnectionDetectionEthernetChannel : Ixvino.IMR.Protocol.EthernetChannel
    {

        public ConnectionDetectionEthernetChannel() : base()
        { 
        }
    }
}

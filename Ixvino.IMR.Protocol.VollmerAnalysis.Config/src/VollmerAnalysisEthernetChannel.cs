
/*
 * Extends EthernetChannel with settable local IP address, local port and queue length values,
 * stored without validation.
 */
namespace Ixvino.IMR.Protocol
{
    public class VollmerAnalysisEthernetChannel : EthernetChannel
    {
        public string localIP { get; set; }
        public int localPort { get; set; }

        public int QueueLength { get; set; }

    }
}
